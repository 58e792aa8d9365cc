namespace DRADALIA.Plugins.Records;

/// <summary>
/// A timed fade of the given color.
/// </summary>
public sealed record CinematicFade(
    CinematicFadeColor Color,
    int Start,
    int Length,
    int Hold);
