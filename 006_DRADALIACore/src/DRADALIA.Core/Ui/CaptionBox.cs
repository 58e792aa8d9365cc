using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>A caption box: its feathered panel and the text inside it.</summary>
public sealed record CaptionBoxLayout(FeatheredPanel Panel, TextBlock Text);

public static class CaptionBox
{
    public const int Top = 200;
    public const int Bottom = 230;
    public const int TextLeft = 25;
    public const int TextRight = 295;
    public const int Padding = 5;
    public const int GradientHeight = 11;

    public static readonly Rgba TextColor = new(225, 225, 225, 200);

    /// <summary>Where a caption box goes. Its panel sits 16px in from the ends of the 320-wide frame
    /// and reaches the bottom of the screen; messages taller than one line grow the box upward from
    /// <see cref="Bottom"/>, shorter ones start at <see cref="Top"/>.</summary>
    public static CaptionBoxLayout Layout(TextLayout font, string text, int screenWidth, int screenHeight)
    {
        int height = 2 * Padding + font.Height(text, TextLeft, TextRight);
        // 30 is Bottom - Top, the one-line box. A message 40 high needs 50 with padding, so its
        // top is 230 - 50 = 180.
        int top = height > 30 ? Bottom - height : Top;
        // Centres the 320-wide frame: on a 640-wide screen it starts at x 160.
        int left = (screenWidth - 320) / 2;
        int originY = screenHeight - 240;           // the 320x240 frame sits at the bottom of the screen
        // The text is cut off Padding above Bottom, whatever height the panel takes.
        return new CaptionBoxLayout(
            new FeatheredPanel(new ScreenRect(left + 16, originY + top, left + 320 - 16, screenHeight), GradientHeight, GradientHeight, GradientHeight, GradientHeight),
            new TextBlock(text, left + TextLeft, originY + top + Padding, new ScreenRect(left + TextLeft, originY + top + Padding, left + TextRight, originY + Bottom - Padding)));
    }
}
