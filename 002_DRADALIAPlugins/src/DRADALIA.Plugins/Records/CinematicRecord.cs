namespace DRADALIA.Plugins.Records;

/// <summary>
/// A cinematic sequence: its title, its shots and its <see cref="DoneFlag"/>.
/// </summary>
public sealed record CinematicRecord(
    RecordId Id,
    string Title,
    IReadOnlyList<CinematicShot> Shots,
    RecordId DoneFlag,
    float Aspect = CinematicRecord.ConsoleAspect)
{
    /// <summary>
    /// The default aspect ratio, 4:3.
    /// </summary>
    public const float ConsoleAspect = 4f / 3f;
}
