using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>
/// A scrollable column an editor page builds into. <see cref="Heading"/>, <see cref="Grid"/> and <see cref="Num"/>
/// are what pages reach for.
/// </summary>
public partial class PagePanel : ScrollContainer
{
    protected static readonly Color Dim = new(0.65f, 0.65f, 0.65f);
    protected static readonly Color Refused = new(0.85f, 0.55f, 0.45f);

    private readonly Dictionary<RecordId, Texture2D?> _icons = [];

    protected PagePanel(PluginCatalog catalog, Action<RecordId>? open)
    {
        Catalog = catalog;
        Open = open;
        HorizontalScrollMode = ScrollMode.Disabled;
        Body.AddThemeConstantOverride("separation", 6);
        AddChild(Body);
    }

    /// <summary>The column inside the scrolling area, for a page to build into.</summary>
    protected VBoxContainer Body { get; } = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };

    /// <summary>The catalog it was built over.</summary>
    protected PluginCatalog Catalog { get; }

    /// <summary>What the catalog holds.</summary>
    protected PluginSet Plugins => Catalog.Plugins;

    /// <summary>Opens a record - what a link calls.</summary>
    protected Action<RecordId>? Open { get; }

    protected void ClearBody()
    {
        foreach (Node child in Body.GetChildren())
        {
            Body.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>A heading, set off a little from what comes before it.</summary>
    protected void Heading(string text)
    {
        Body.AddChild(new Control { CustomMinimumSize = new Vector2(0f, 6f) });

        var heading = new Label { Text = text };
        heading.AddThemeFontSizeOverride("font_size", 16);
        Body.AddChild(heading);
    }

    /// <summary>A plain line, of whatever wraps.</summary>
    protected Label Line(string text, Color? color = null)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = color ?? Colors.White };
        Body.AddChild(label);

        return label;
    }

    /// <summary>A grid of <paramref name="headings"/>'s columns, with a heading row unless every heading is empty.</summary>
    protected static GridContainer Grid(params string[] headings)
    {
        var grid = new GridContainer { Columns = headings.Length };
        grid.AddThemeConstantOverride("h_separation", 16);

        if (headings.All(h => h.Length == 0))
        {
            return grid;
        }

        foreach (string heading in headings)
        {
            grid.AddChild(new Label { Text = heading, Modulate = Dim });
        }

        return grid;
    }

    /// <summary>One row's cells, a label each.</summary>
    protected static void Row(GridContainer grid, params string[] cells)
    {
        foreach (string cell in cells)
        {
            grid.AddChild(new Label { Text = cell });
        }
    }

    /// <summary>An id's name - or the id's key, where nothing backs it.</summary>
    protected string NameOf(RecordId id) => (string?)Plugins.GetJson(id)?["name"] ?? id.Key;

    /// <summary>A button that opens the record it names.</summary>
    protected Button LinkButton(RecordId id, string text)
    {
        var button = new Button { Text = text, Flat = true, Alignment = HorizontalAlignment.Left, TooltipText = $"Open {id}." };
        button.Pressed += () => Open!(id);
        return button;
    }

    /// <summary>
    /// A button opening <paramref name="id"/>, with the picture of <paramref name="icon"/>'s record before it where
    /// that record has one, scaled by <paramref name="scale"/>.
    /// </summary>
    protected Control ItemLink(RecordId id, RecordId? icon, string text, int scale = 1)
    {
        var row = new HBoxContainer();
        if (icon is { } source && Icon(source) is { } texture)
        {
            row.AddChild(new TextureRect
            {
                Texture = texture,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                CustomMinimumSize = texture.GetSize() * scale,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            });
        }

        row.AddChild(LinkButton(id, text));
        return row;
    }

    /// <summary>
    /// The picture a record declares, as a texture, kept once loaded. Null where <paramref name="id"/> names no
    /// picture or no record at all.
    /// </summary>
    protected Texture2D? Icon(RecordId id) =>
        _icons.TryGetValue(id, out Texture2D? known) ? known
            : _icons[id] = Catalog.Find(id)?.Asset("png") is { } file ? Png.Texture(file.Path) : null;

    protected static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);

    protected static string Num(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
