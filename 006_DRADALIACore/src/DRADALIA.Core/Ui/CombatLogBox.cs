/*
 * Lays out the combat log box for the current screen. Layout centres a 320-by-240 area
 * horizontally and anchors it to the bottom edge. It then offsets the fixed constants by that
 * origin to place the feathered panel, the text block and its clip rectangle, and the border and
 * portrait points. The portrait id is passed through unchanged.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed record CombatLogBoxLayout(
    FeatheredPanel Panel,
    TextBlock Text,
    int BorderX,
    int BorderY,
    int PortraitX,
    int PortraitY,
    RecordId? Portrait);

public static class CombatLogBox
{
    public const int Top = 180;
    public const int TextLeft = 76;
    public const int TextTop = 190;
    public const int TextRight = 241;
    public const int TextBottom = 230;
    public const int BorderX = 20;
    public const int BorderY = 180;
    public const int PortraitX = 26;
    public const int PortraitY = 186;
    public static readonly Rgba TextColor = new(225, 225, 225, 200);
    public static readonly RecordId Border = HudSprite.Id(223);
    
    public static CombatLogBoxLayout Layout(string text, RecordId? portrait, int screenWidth, int screenHeight)
    {
        var left = (screenWidth - 320) / 2;
        var top = screenHeight - 240;
        // For example, a 640 by 480 screen gives left 160 and top 240, so the panel runs from x
        // 176 to 464 and from y 420 to 468.
        var panel = new ScreenRect(left + 16, top + Top, left + 320 - 16, top + 240 - 12);
        return new CombatLogBoxLayout(
            new FeatheredPanel(panel, 10, 12, 16, 16),
            new TextBlock(text, left + TextLeft, top + TextTop,
                new ScreenRect(left + TextLeft, top + TextTop, left + TextRight, top + TextBottom)),
            left + BorderX,
            top + BorderY,
            left + PortraitX,
            top + PortraitY,
            portrait);
    }
}
