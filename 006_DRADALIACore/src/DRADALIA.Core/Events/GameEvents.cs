namespace DRADALIA.Core.Events;

/// <summary>
/// The names of the game's events, so that every user spells each one the same way.
/// </summary>
public static class GameEvents
{
    /// <summary>Raised when the game has started.</summary>
    public const string GameStarted = "game.started";

    /// <summary>Raised when a script has ended.</summary>
    public const string ScriptEnded = "script.ended";

    /// <summary>
    /// Raised when a cinematic has ended. It is also listed in All, which must name every event
    /// constant here.
    /// </summary>
    public const string CinematicEnded = "cinematic.ended";

    /// <summary>All of the game's events.</summary>
    public static IReadOnlyList<string> All { get; } =
        [GameStarted, ScriptEnded, CinematicEnded];
}
