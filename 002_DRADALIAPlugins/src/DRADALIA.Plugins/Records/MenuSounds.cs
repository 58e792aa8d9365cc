namespace DRADALIA.Plugins.Records;

/// <summary>The menu sound bindings; each id resolves to a SNDT record.</summary>
/// <param name="Cursor">The move cursor sound.</param>
/// <param name="PageCursor">The page turn cursor sound.</param>
/// <param name="Accept">The accept sound.</param>
/// <param name="Back">The back sound.</param>
/// <param name="TabBack">The tab-back sound.</param>
/// <param name="TabForward">The tab-forward sound.</param>
/// <param name="Member">The spell-member toggle sound.</param>
/// <param name="LevelUp">The level-up sound.</param>
/// <param name="CheatAccepted">The accepted-cheat sound.</param>
/// <param name="CheatRejected">The rejected-cheat sound.</param>
public sealed record MenuSounds(
    RecordId Cursor,
    RecordId PageCursor,
    RecordId Accept,
    RecordId Back,
    RecordId TabBack,
    RecordId TabForward,
    RecordId Member,
    RecordId LevelUp,
    RecordId CheatAccepted,
    RecordId CheatRejected);
