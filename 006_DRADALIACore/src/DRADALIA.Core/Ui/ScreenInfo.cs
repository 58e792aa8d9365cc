namespace DRADALIA.Core.Ui;

/// <summary>
/// What an option screen knows about the display it is on. The frame is fixed at 1280x960, so it must
/// know the window it is shown in to scale that onto a screen that is not that size, and the display to
/// know what the resolution and refresh-rate choices can resolve to.
/// </summary>
/// <param name="Width">Display mode width in pixels.</param>
/// <param name="Height">Display mode height in pixels.</param>
/// <param name="UsableWidth">Usable desktop width in pixels.</param>
/// <param name="UsableHeight">Usable desktop height in pixels.</param>
/// <param name="WindowWidth">Client area width in pixels.</param>
/// <param name="WindowHeight">Client area height in pixels.</param>
/// <param name="RefreshRate">Refresh rate in hertz; 0 when not known.</param>
public sealed record ScreenInfo(
    int Width,
    int Height,
    int UsableWidth,
    int UsableHeight,
    int WindowWidth,
    int WindowHeight,
    int RefreshRate)
{
    /// <summary>What an option screen assumes when no real display is given — a reasonable mode to offer.</summary>
    public static readonly ScreenInfo Default = new(
        Width: 1920,
        Height: 1080,
        UsableWidth: 1920,
        UsableHeight: 1040,
        WindowWidth: 1280,
        WindowHeight: 960,
        RefreshRate: 60);
}
