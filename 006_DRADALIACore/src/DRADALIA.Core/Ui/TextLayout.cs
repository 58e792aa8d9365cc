using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>Lays text out in a bitmap font's cells: line heights, advances, word wrap and clipping.</summary>
public sealed class TextLayout
{
    public TextLayout(FontRecord font) => Font = font;

    public FontRecord Font { get; }

    /// <summary>
    /// Truncated after scaling, with 2 added between lines: a 16 pixel cell at scale 1.5 gives 26.
    /// </summary>
    public int LineHeight(float scaleY = 1) => (int)(Font.CellHeight * scaleY + 2);

    /// <summary>The character's cell in the font, or null for control characters and characters it lacks.</summary>
    public int? Glyph(char c) =>
        c >= ' ' && Font.Glyphs.TryGetValue(c.ToString(), out var index) && index >= 0 && index < Font.Widths.Count
            ? index
            : null;

    public int Advance(char c, float scaleX = 1) => Glyph(c) is { } glyph ? (int)(Font.Widths[glyph] * scaleX) : 0;

    public int Width(string text, float scaleX = 1)
    {
        var width = 0;
        foreach (var c in text) { width += Advance(c, scaleX); }

        return width;
    }

    /// <summary>The height the text takes when wrapped between <paramref name="x"/> and <paramref name="right"/>.</summary>
    public int Height(string text, int x, int right, float scaleX = 1, float scaleY = 1) =>
        text.Length == 0 || right <= x ? 0 : Walk(text, x, 0, right, scaleX, scaleY, null) + LineHeight(scaleY);

    /// <summary>Places the text's glyphs from a pen at (x, y), wrapped at the bounds' right edge and clipped to the bounds.</summary>
    public TextRun Print(string text, int x, int y, ScreenRect bounds, Rgba color, float scaleX = 1, float scaleY = 1)
    {
        // Empty bounds give an empty run of height 0.
        if (bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top) { return new TextRun(Array.Empty<PlacedGlyph>(), 0); }

        var glyphs = new List<PlacedGlyph>();
        var bottom = Walk(text, x, y, bounds.Right, scaleX, scaleY, (c, glyph, penX, penY) =>
        {
            if (Clip(glyph, penX, penY, bounds, scaleX, scaleY) is { } placed)
            {
                glyphs.Add(placed with { Color = ColorOf(c, color) });
            }
        });

        // The height is counted from the pen's starting y, and includes the last line.
        return new TextRun(glyphs, bottom + LineHeight(scaleY) - y);
    }

    /// <summary>Moves a pen through the text, wrapping at spaces before a word that would pass <paramref name="right"/>; returns the last line's top.</summary>
    private int Walk(string text, int x, int y, int right, float scaleX, float scaleY, Action<char, int, int, int>? draw)
    {
        var lineHeight = LineHeight(scaleY);
        var penX = x;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\n')
            {
                y += lineHeight;
                penX = x;
                continue;
            }

            // Characters the font lacks, spaces included, are skipped and take no room.
            if (Glyph(c) is not { } glyph) { continue; }

            // Only a space can start a new line, so a word wider than the bounds is never broken
            // and overflows to the clip.
            if (c != ' ')
            {
                draw?.Invoke(c, glyph, penX, y);
                penX += Advance(c, scaleX);
            }
            else if (penX != x)
            {
                penX += Advance(c, scaleX);

                // The next word is measured from just after this space, and the space stays on the
                // line it ends.
                var wordEnd = penX;
                for (var j = i + 1; j < text.Length && text[j] != ' ' && text[j] != '\n'; j++)
                {
                    wordEnd += Advance(text[j], scaleX);
                }

                if (wordEnd > right)
                {
                    y += lineHeight;
                    penX = x;
                }
            }
        }

        return y;
    }

    private PlacedGlyph? Clip(int glyph, int x, int y, ScreenRect bounds, float scaleX, float scaleY)
    {
        int width = Font.Widths[glyph];
        int height = Font.CellHeight;
        var scaledWidth = (int)(width * scaleX);
        var scaledHeight = (int)(height * scaleY);
        if (y + scaledHeight <= bounds.Top || bounds.Bottom <= y) { return null; }

        // Cuts are in unscaled source pixels, truncated, so at fractional scales an edge may keep
        // up to a pixel more.
        var cutLeft = x < bounds.Left ? (int)((bounds.Left - x) / scaleX) : 0;
        var cutRight = bounds.Right < x + scaledWidth ? (int)((x + scaledWidth - bounds.Right) / scaleX) : 0;
        var cutTop = y < bounds.Top ? (int)((bounds.Top - y) / scaleY) : 0;
        var cutBottom = bounds.Bottom < y + scaledHeight ? (int)((y + scaledHeight - bounds.Bottom) / scaleY) : 0;
        // A glyph cut away entirely is left out.
        if (cutLeft >= width - cutRight || cutTop >= height - cutBottom) { return null; }

        // Cells run down columns first: with 8 rows, glyph 19 sits in column 2, row 3.
        var sourceX = glyph / Font.Rows * Font.CellWidth;
        var sourceY = glyph % Font.Rows * Font.CellHeight;
        return new PlacedGlyph(
            x + (int)(cutLeft * scaleX), y + (int)(cutTop * scaleY), sourceX + cutLeft, sourceY + cutTop,
            width - cutRight - cutLeft, height - cutBottom - cutTop, default);
    }

    /// <summary>Button glyphs past '~' take the font's own colour, with the text's alpha.</summary>
    private Rgba ColorOf(char c, Rgba text) =>
        c > '~' && Font.ButtonColors?.TryGetValue(c.ToString(), out var button) == true
            ? button with { A = text.A }
            : text;
}
