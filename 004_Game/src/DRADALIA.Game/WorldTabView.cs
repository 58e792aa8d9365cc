/*
 * Paints the world tab of the pause menu from a WorldMenu model inside a 320×240 frame centered in
 * the control. Map pieces are drawn first, then towns, then the marker, followed by the season
 * name, the today icon and the Camp and Journal titles. While Active, the marker shows and the
 * title under the cursor pulses. A positive Veil washes the frame toward white through
 * PlainPatches. The overlay is drawn last, in unshifted control space.
 */
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Game;

public partial class WorldTabView : Control, IPauseTab<WorldMenu>
{
    private readonly UiPainter _ui;

    /// <summary>
    /// Lets the pause-tab host replace the model; it sets the same Menu that _Draw reads.
    /// </summary>
    WorldMenu IPauseTab<WorldMenu>.Model
    {
        set => Menu = value;
    }

    /// <summary>
    /// Intentionally empty: highlighting follows the Active property, not this call.
    /// </summary>
    void IPauseTab.Activate(bool showing)
    {
    }

    public WorldTabView(PluginSet plugins, WorldMenu menu)
    {
        _ui = new UiPainter(plugins);
        Menu = menu;
        Name = "World tab";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Registers PlainPatches for the WorldTab image at construction; _Draw passes the same
        // array to Plain when drawing the veil.
        _ui.Images.Plain(MenuImages.WorldTab, PlainPatches);
    }

    public WorldMenu Menu { get; set; } = null!;
    public float Veil { get; set; }
    public bool Active { get; set; }

    /// <summary>
    /// Frame size in frame pixels; every coordinate below is relative to the frame's top-left
    /// corner.
    /// </summary>
    private const int FrameWidth = 320;

    private const int FrameHeight = 240;

    private static readonly Vector2I SeasonName = new(160, 40);

    private static readonly Vector2I Camp = new(215, 155);

    private static readonly Vector2I Journal = new(192, 174);

    private const int SeasonRight = 260;

    private const int TodaySize = 17;

    /// <summary>
    /// Each entry pairs a rectangle on the frame with two coordinates; the array is used only for
    /// the veil.
    /// </summary>
    private static readonly PlainImage.Patch[] PlainPatches =
    [
        new(new ScreenRect(155, 58, 265, 94), 155, 28),
        new(new ScreenRect(155, 94, 265, 130), 155, 28),
        new(new ScreenRect(155, 130, 265, 144), 155, 28),
        new(new ScreenRect(133, 30, 154, 64), 270, 150),
        new(new ScreenRect(112, 29, 133, 64), 4, 52),
        new(new ScreenRect(112, 64, 154, 110), 266, 98),
        new(new ScreenRect(112, 110, 154, 156), 266, 148),
        new(new ScreenRect(133, 156, 154, 206), 268, 84),
        new(new ScreenRect(112, 156, 133, 212), 268, 34),
        new(new ScreenRect(154, 195, 181, 205), 262, 164),
        new(new ScreenRect(30, 24, 50, 64), 282, 92),
        new(new ScreenRect(50, 21, 71, 64), 270, 144),
        new(new ScreenRect(30, 64, 71, 110), 158, 142),
        new(new ScreenRect(30, 110, 71, 156), 266, 134),
        new(new ScreenRect(30, 156, 50, 211), 276, 56),
        new(new ScreenRect(50, 156, 71, 211), 212, 150),
        new(new ScreenRect(14, 156, 30, 213), 4, 28),
        new(new ScreenRect(91, 20, 112, 64), 272, 144),
        new(new ScreenRect(71, 23, 91, 64), 270, 96),
        new(new ScreenRect(71, 64, 112, 110), 266, 34),
        new(new ScreenRect(71, 110, 112, 156), 226, 156),
        new(new ScreenRect(91, 156, 112, 209), 272, 94),
        new(new ScreenRect(71, 156, 91, 210), 268, 34),
    ];

    public override void _Notification(int what)
    {
        // Repaints whenever visibility flips, so the tab shows current model state when it opens.
        if (what == NotificationVisibilityChanged)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var size = new Vector2I((int)Size.X, (int)Size.Y);
        // Centers the frame. A 1280×720 control gives origin (480, 240); integer division drops
        // odd half pixels.
        var origin = new Vector2I((size.X - FrameWidth) / 2, (size.Y - FrameHeight) / 2);
        DrawSetTransform(origin);
        _ui.Image(this, MenuImages.WorldTab, 0, 0);
        Map();
        // Clips the season name to the box from (160,40) to (260,240).
        _ui.Text(this, _ui.Main, Menu.SeasonName, SeasonName.X, SeasonName.Y,
            new ScreenRect(SeasonName.X, SeasonName.Y, SeasonRight, FrameHeight), WorldMenu.TextColor);
        // Draws today's icon at the model's tuple position, passing a 17×17 size.
        _ui.Image(this, MenuImages.Today, Menu.Today.Item1, Menu.Today.Item2, new Vector2I(TodaySize, TodaySize));
        // Uses the pulsing highlight color only while Active; otherwise both titles stay in plain
        // text color.
        var lit = Active ? Menu.Pulse.Now(PartyMenu.HighlightFrom, PartyMenu.HighlightColor) : WorldMenu.TextColor;
        _ui.Image(this, MenuImages.CampTitle, Camp.X, Camp.Y,
            null, Menu.Cursor == WorldChoice.Camp ? lit : WorldMenu.TextColor);
        _ui.Image(this, MenuImages.JournalTitle, Journal.X, Journal.Y,
            null, Menu.Cursor == WorldChoice.Journal ? lit : WorldMenu.TextColor);

        if (Veil > 0)
        {
            // Maps Veil to alpha, e.g. 0.5 → 127 because the cast truncates 127.5.
            _ui.Plain(this, MenuImages.WorldTab, PlainPatches, 0, 0, new Rgba(255, 255, 255, (byte)(Veil * 255)));
        }

        // Resets the transform so the overlay spans the full control rather than the centered
        // frame.
        DrawSetTransform(Vector2.Zero);
        _ui.Overlay(this, size, Menu.Overlay);
    }

    private void Map()
    {
        var base_ = WorldMenu.TextColor;
        // Map pieces keep the text color's RGB, with PieceAlpha cast to a byte as their alpha.
        var fade = new Rgba(base_.R, base_.G, base_.B, (byte)Menu.PieceAlpha);
        foreach (var piece in Menu.Pieces)
        {
            _ui.Image(this, piece.Image, piece.X, piece.Y, null, fade);
        }

        foreach (var town in Menu.Map.Towns)
        {
            _ui.Image(this, town.Image, town.X, town.Y);
        }

        // Draws the marker only while Active, at the coordinates taken from Marker and tinted with
        // MarkerNow; it goes on top of pieces and towns.
        if (Active && Menu.Marker is var (mx, my))
        {
            _ui.Image(this, Menu.Map.Marker, mx, my, null, Menu.MarkerNow);
        }
    }
}
