using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using System;
using System.Collections.Generic;

namespace DRADALIA.Views;

/// <summary>A font together with its glyph sheet. A run is drawn from this
/// pair, and its height is the font's, so the two travel together here rather
/// than leaving every caller to hold a matched pair.</summary>
public sealed record UiFont(TextLayout Layout, Texture2D Sheet)
{
    public int LineHeight => Layout.LineHeight();

    /// <summary>The span of a line, its blanks and its line breaks included:
    /// the width to centre a run by.</summary>
    public int Width(string text) => Layout.Width(text);
}

/// <summary>The layer that draws 2D things: bitmap text, panels and menu
/// backdrops (F_10DEE0), at the game's 320 by 200 pixel positions.</summary>
public sealed class UiPainter
{
    /// <summary>How opaque everything this painter draws is: a float-font menu
    /// fades its panels over the play field without also fading the text.</summary>
    public float Opacity { get; set; } = 1f;

    public UiPainter(PluginSet plugins)
    {
        Images = new UiImages(plugins);
        Main = Font(plugins, 0);
        Slim = Font(plugins, 1);
    }

    public UiImages Images { get; }

    /// <summary>A menu's text.</summary>
    public UiFont Main { get; }

    /// <summary>The second face, for the HUD's numbers.</summary>
    public UiFont Slim { get; }

    private UiFont Font(PluginSet plugins, int n)
    {
        FontRecord record = plugins.Get<FontRecord>(RecordId.Decimal("font", n));
        // The sheet can be null when no asset backs the font's image. Text then draws nothing, but
        // it still reports the run's height.
        return new UiFont(new TextLayout(record), Images.Get(record.Image));
    }

    /// <summary>Reports how tall the run came out, its newlines included.</summary>
    public int Text(CanvasItem canvas, UiFont font, string text, int x, int y, ScreenRect bounds, Rgba color, Rect2I? clip = null)
    {
        TextRun run = font.Layout.Print(text, x, y, bounds, color);
        Texture2D sheet = font.Sheet;
        if (sheet != null)
            foreach (PlacedGlyph glyph in run.Glyphs)
                DrawCut(canvas, sheet, new Rect2(glyph.X, glyph.Y, glyph.Width, glyph.Height),
                    new Rect2(glyph.SourceX, glyph.SourceY, glyph.Width, glyph.Height),
                    clip, Tint(glyph.Color), false);
        return run.Height;
    }

    /// <summary>A text on the menu's panel, centred on the screen (F_10E990).</summary>
    public void MessageBox(CanvasItem canvas, Vector2I screen, string text, int width, int height, Rgba color)
    {
        // Centred by integer division: on a 320x240 screen, a 200x40 box starts at (60, 100). The
        // panel is 8 wider than the text, which is inset 4 from its left and top.
        int x = (screen.X - width) / 2, y = (screen.Y - height) / 2;
        Images.DrawPanel(canvas, Images.Around(new ScreenRect(x, y, x + width + 8, y + height)));
        Text(canvas, Main, text, x + 4, y + 4, new ScreenRect(x + 4, y, x + 4 + width, y + height + 4), color);
    }

    public void Message(CanvasItem canvas, Vector2I screen, string text, int wrap, Rgba color,
        int extraWidth = 0, int extraHeight = 0)
    {
        // The box is as wide as the text, capped at the wrap width. Its height is the text laid
        // out at that width, plus a 5 pixel margin.
        int width = Math.Min(Main.Width(text), wrap);
        MessageBox(canvas, screen, text, width + extraWidth,
            Main.Layout.Height(text, 0, width) + 5 + extraHeight, color);
    }

    public void Message(CanvasItem canvas, Vector2I screen, MenuMessage message)
    {
        // A message that carries its own box size uses it. Otherwise the box is fitted to the
        // text, and a crafting message's box is 16 wider and 5 taller.
        if (message.Box is var (width, height))
            MessageBox(canvas, screen, message.Text, width, height, MenuMessage.White);
        else
            Message(canvas, screen, message.Text, message.Wrap, MenuMessage.Color,
                message.FromCrafting ? 16 : 0, message.FromCrafting ? 5 : 0);
    }

    public void Choice(CanvasItem canvas, Vector2I screen, MenuChoice choice, Rgba cursor) =>
        Choice(canvas, screen, choice.Text, choice.Width, choice.Gap, choice.Color, choice.ChoiceColor, choice.Choices, cursor);

    /// <summary>The cutscene's drawing: its pick first, then its words over it
    /// (F_10D4B0, F_F2FA0). Nothing moves the cursor here; the script does.</summary>
    public void Overlay(CanvasItem canvas, Vector2I screen, MenuOverlay overlay)
    {
        // The pick is drawn first, so a message drawn in the same pass lies over it.
        if (overlay.Choice is { } choice)
            Choice(canvas, screen, choice, overlay.Highlight);
        if (overlay.Message is { } message)
            Message(canvas, screen, message);
    }

    /// <summary>What a cutscene's taking a pick at (F_10E290): a short question
    /// over a stack of options, the cursor's in another colour.</summary>
    public void Choice(CanvasItem canvas, Vector2I screen, string text, int width, int gap,
        Rgba textColor, Rgba optionColor, MenuList<string> options, Rgba cursor)
    {
        UiFont font = Main;
        var (left, top, right, choices) = ChoiceLayout(screen, text, width, gap, options.Rows.Count);
        IReadOnlyList<string> texts = options.Rows;
        int lineHeight = font.LineHeight, bottom = choices + texts.Count * lineHeight;
        Images.DrawPanel(canvas, Images.Around(new ScreenRect(left, top, right, bottom)));
        Text(canvas, font, text, left, top, new ScreenRect(left, top, right, choices), textColor);
        for (int i = 0; i < texts.Count; i++)
            Text(canvas, font, texts[i], left - 1, choices + i * lineHeight,
                new ScreenRect(left - 1, choices, right + 1, bottom),
                i == options.Cursor ? cursor : optionColor);
    }

    /// <summary>Which option, if any, a point lands in. Null means on none.</summary>
    public int? ChoiceAt(Vector2I screen, MenuChoice choice, Vector2 at)
    {
        var (left, _, right, choices) = ChoiceLayout(screen, choice.Text, choice.Width, choice.Gap, choice.Choices.Rows.Count);
        // Floor, not truncation, so a point just above the first row reads as line -1 and misses.
        // At 3 pixels above with 12 pixel lines, -0.25 floors to -1, where a cast would give 0.
        int line = (int)Math.Floor((at.Y - choices) / Main.LineHeight);
        // Only x is tested against the box; y is bounded through the line range.
        return at.X >= left && at.X < right && line >= 0 && line < choice.Choices.Rows.Count ? line : null;
    }

    /// <summary>Where the overlay's own words went, measured (F_10E290, F_10E430).</summary>
    private (int Left, int Top, int Right, int Choices) ChoiceLayout(Vector2I screen, string text, int width, int gap, int choices)
    {
        // An odd width loses a pixel: 201 gives a half of 100 and a span of 200.
        int half = width / 2, left, right;
        var center = new Vector2I(screen.X / 2, screen.Y / 2);
        left = center.X - half;
        right = center.X + half;
        int height = Main.Layout.Height(text, left, right);
        // Centres the question, the gap and the rows as one block. On a 240 high screen with 3
        // rows of 12, a text height of 24 and a gap of 4, the top is 120 - 64/2 = 88 and the rows
        // start at 116.
        int choicesTop = center.Y - (choices * Main.LineHeight + height + gap) / 2;
        return (left, choicesTop, right, choicesTop + height + gap);
    }

    /// <summary>A run on the whole screen: no bounds to bind it to.</summary>
    public int Text(CanvasItem canvas, UiFont font, string text, int x, int y, Rgba color, Rect2I? clip = null) =>
        Text(canvas, font, text, x, y, new ScreenRect(-4096, -4096, 4096, 4096), color, clip);

    /// <summary>A picture's own pixel size, or empty if the atlas lacks it.</summary>
    public Vector2I Size(RecordId image) =>
        Images.Get(image) is { } texture ? (Vector2I)texture.GetSize() : Vector2I.Zero;

    /// <param name="mirror">The same picture facing the other way: a negative
    /// width starting at `x`.</param>
    public void Image(CanvasItem canvas, RecordId image, int x = 0, int y = 0, Vector2I? size = null, Rgba? color = null,
        bool mirror = false, Rect2I? clip = null)
    {
        if (Images.Get(image) is not { } texture) return;
        Vector2I drawn = size ?? (Vector2I)texture.GetSize();
        Color tint = color is { } c ? Tint(c) : White;
        // A mirrored image ignores its clip and takes the uncut path, with a negative width.
        if (clip is { } cut && !mirror)
            DrawCut(canvas, texture, new Rect2(x, y, drawn), new Rect2(Vector2.Zero, texture.GetSize()), cut, tint);
        else
            canvas.DrawTextureRectRegion(texture, new Rect2(x, y, mirror ? -drawn.X : drawn.X, drawn.Y),
                Sampled(new Rect2(Vector2.Zero, texture.GetSize()), drawn), tint);
    }

    /// <summary>One whole texture drawn into a rectangle, cut to a clip: the
    /// float font's live line, which is decoded at runtime rather than baked
    /// into a Godot resource. Image takes a named picture out of its atlas.</summary>
    public void Texture(CanvasItem canvas, Texture2D texture, Rect2 rect, Rect2I? clip = null) =>
        DrawCut(canvas, texture, rect, new Rect2(Vector2.Zero, texture.GetSize()), clip, White);

    /// <summary>One rectangle cut by another, taken out of the source by the
    /// same fraction: how a bar that stops at the screen's edge is drawn from
    /// the middle of its texture rather than its start.</summary>
    private static void DrawCut(CanvasItem canvas, Texture2D texture, Rect2 rect, Rect2 source, Rect2I? clip, Color color, bool sampled = true)
    {
        if (clip is { } cut)
        {
            Rect2 visible = rect.Intersection(new Rect2(cut.Position, cut.Size));
            if (visible.Size.X <= 0 || visible.Size.Y <= 0) return;
            // Source texels per drawn pixel. A 64 texel bar drawn 32 wide and clipped to its right
            // half has a ratio of 2 and a visible start 16 in, so the source starts at texel 32
            // and is 32 wide.
            Vector2 perDraw = source.Size / rect.Size;
            source = new Rect2(source.Position + (visible.Position - rect.Position) * perDraw,
                visible.Size * perDraw);
            rect = visible;
        }
        // Sampled is applied after the cut, so the shift follows the clipped sizes.
        canvas.DrawTextureRectRegion(texture, rect, sampled ? Sampled(source, rect.Size) : source, color);
    }

    /// <summary>A picture rebuilt with patches laid over it, drawn at its own size.</summary>
    public void Plain(CanvasItem canvas, RecordId image, IReadOnlyList<PlainImage.Patch> patches, int x, int y, Rgba color)
    {
        if (Images.Plain(image, patches) is { } texture)
            canvas.DrawTextureRect(texture, new Rect2(x, y, texture.GetSize()), false, Tint(color));
    }

    /// <summary>A HUD sprite at its size or its scale, cut to its clip if it has one.</summary>
    public void Sprite(CanvasItem canvas, HudSprite sprite)
    {
        if (Images.Get(sprite.Image) is not { } texture) return;
        var source = new Rect2(Vector2.Zero, texture.GetSize());
        Vector2 drawn = sprite.Size is var (width, height) ? new Vector2(width, height) : source.Size * sprite.Scale;
        var rect = new Rect2(sprite.X, sprite.Y, drawn);
        if (sprite.Clip is { } clip)
        {
            Rect2 visible = rect.Intersection(new Rect2(clip.Left, clip.Top,
                clip.Right - clip.Left + 1, clip.Bottom - clip.Top + 1));
            if (visible.Size.X <= 0 || visible.Size.Y <= 0) return;
            Vector2 perDraw = source.Size / drawn;
            source = new Rect2((visible.Position - rect.Position) * perDraw, visible.Size * perDraw);
            rect = visible;
        }
        canvas.DrawTextureRectRegion(texture, rect, Sampled(source, rect.Size), Tint(sprite.Color));
    }

    /// <summary>A screen-to-source mapping: every lit screen pixel reads the
    /// centre of the source texel the original would have written it from.</summary>
    private static Rect2 Sampled(Rect2 source, Vector2 drawn) =>
        new Rect2(source.Position + (Vector2.One - source.Size / drawn) / 2, source.Size);

    /// <summary>A region of an image, drawn at the region's own size or the
    /// given one.</summary>
    public void Cut(CanvasItem canvas, RecordId image, Rect2I source, int x, int y,
        Vector2I? size = null, Rgba? color = null, bool mirror = false)
    {
        if (Images.Get(image) is not { } texture) return;
        Vector2I drawn = size ?? source.Size;
        canvas.DrawTextureRectRegion(texture, new Rect2(x, y, mirror ? -drawn.X : drawn.X, drawn.Y),
            Sampled(source, drawn), color is { } c ? Tint(c) : White);
    }

    /// <summary>As Image, but drawn only up to `right`: how a meter is given a fraction
    /// of its width, the rest of the picture hidden rather than scaled to it.</summary>
    public void ImageTo(CanvasItem canvas, RecordId image, int x, int y, Vector2I size, int right, Rgba? color = null)
    {
        // Nothing is drawn when right is at or left of x.
        if (Images.Get(image) is not { } texture || right <= x) return;
        // Capped at the full width, so a right beyond the bar draws the whole bar.
        int width = Math.Min(right - x, size.X);
        Vector2 source = texture.GetSize();
        canvas.DrawTextureRectRegion(texture, new Rect2(x, y, width, size.Y),
            new Rect2(0, 0, source.X * width / size.X, source.Y), color is { } c ? Tint(c) : White);
    }

    /// <summary>The parchment over its drop shadow, which sits 5 right and 2 down.</summary>
    public void Parchment(CanvasItem canvas, int x, int y)
    {
        Image(canvas, MenuImages.ParchmentShadow, x + 5, y + 2);
        Image(canvas, MenuImages.Parchment, x, y);
    }

    /// <summary>A list's visible rows, the cursor's in its own colour
    /// (F_10E990, F_10EDF0).</summary>
    public void List<TRow>(MenuList<TRow> list, ListLayout layout, Rgba color, Rgba cursor, Action<TRow, int, Rgba> draw)
    {
        // Capped at the row count, so a window reaching past the end draws only the rows that
        // exist.
        int last = Math.Min(list.Rows.Count, list.First + list.Visible);
        for (int i = list.First; i < last; i++)
            draw(list.Rows[i], layout.Bounds.Top + (i - list.First) * layout.RowHeight, i == list.Cursor ? cursor : color);
    }

    public void Arrows<TRow>(CanvasItem canvas, MenuList<TRow> list, ListLayout layout)
    {
        if (list.MoreAbove) Image(canvas, MenuImages.ScrollUp, layout.UpArrow.Item1, layout.UpArrow.Item2, color: ArrowColor);
        if (list.MoreBelow) Image(canvas, MenuImages.ScrollDown, layout.DownArrow.Item1, layout.DownArrow.Item2, color: ArrowColor);
    }

    public static Color Color8(Rgba c) => Color.Color8(c.R, c.G, c.B, c.A);

    /// <summary>A colour with the painter's opacity folded into its alpha.</summary>
    public Color Tint(Rgba c)
    {
        Color color = Color8(c);
        // The opacity multiplies the colour's own alpha: an alpha of 128 at opacity 0.5 comes out
        // near 0.25.
        color.A = c.A / 255f * Opacity;
        return color;
    }

    /// <summary>
    /// Untinted draws also carry the opacity, so they fade along with the tinted ones.
    /// </summary>
    private Color White => new(1, 1, 1, Opacity);

    /// <summary>The arrows' own colour.</summary>
    public static readonly Rgba ArrowColor = new(225, 225, 225, 255);
}
