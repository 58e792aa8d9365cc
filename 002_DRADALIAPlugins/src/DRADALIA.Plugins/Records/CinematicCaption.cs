namespace DRADALIA.Plugins.Records;

/// <summary>
/// A subtitle with its start and end time.
/// </summary>
public sealed record CinematicCaption(
    int Start,
    int End,
    string Text);
