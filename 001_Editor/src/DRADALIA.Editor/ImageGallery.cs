using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace DRADALIA.Editor;

/// <summary>
/// A scrolling strip of thumbnails, one per image.
/// If an item carries an <see cref="Item.Opened"/>, a click on its thumbnail opens it.
/// </summary>
public static class ImageGallery
{
    /// <param name="Label">Above the thumbnail.</param>
    /// <param name="Image">What is drawn.</param>
    /// <param name="Opened">Clicking the thumbnail opens the image; null where there is nothing to open.</param>
    public sealed record Item(string Label, Image Image, Action? Opened = null, string? Tooltip = null);

    /// <summary>A strip to put in a scroll or a card, every image scaled by the same whole factor.</summary>
    public static ScrollContainer Create(IEnumerable<Item> items)
    {
        var all = items.ToList();
        var strip = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        strip.AddThemeConstantOverride("h_separation", 16);
        strip.AddThemeConstantOverride("v_separation", 12);
        // An empty list gives 1, since Max throws on no items.
        var biggest = all.Count == 0 ? 1 : all.Max(i => Math.Max(i.Image.GetWidth(), i.Image.GetHeight()));
        // Integer division gives a whole factor: a biggest side of 100 scales by 2 to 200. Sides
        // over 256 give 0, clamped to 1, so those images keep their own size.
        var factor = Math.Max(1, 256 / Math.Max(1, biggest));
        foreach (var item in all)
        {
            var size = new Vector2(item.Image.GetWidth(), item.Image.GetHeight()) * factor;
            var card = new VBoxContainer { TooltipText = item.Tooltip ?? "" };
            card.AddChild(new Label { Text = item.Label });
            var image = new Panel
            {
                CustomMinimumSize = size,
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
                TooltipText = item.Tooltip ?? "",
            };
            image.AddThemeStyleboxOverride(
                "panel",
                new StyleBoxFlat { BgColor = new Color(0.3f, 0.3f, 0.3f) }
            );
            image.AddChild(
                new TextureRect
                {
                    Texture = ImageTexture.CreateFromImage(item.Image),
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    Size = size,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                }
            );
            if (item.Opened is { } opened)
            {
                image.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
                image.GuiInput += e =>
                {
                    // Only the left press counts, so one click opens once, not again on release.
                    if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                    {
                        opened();
                    }
                };
            }

            card.AddChild(image);
            strip.AddChild(card);
        }

        var scroll = new ScrollContainer();
        scroll.AddChild(strip);
        return scroll;
    }
}
