namespace DRADALIA.Plugins;

/// One use of one Flag, flattened out of whichever record carries it: which Flag, which
/// record, read or write, and in which role.
public sealed record FlagUse(
    RecordId Flag,
    RecordId By,
    FlagAccess Access,
    FlagRole Role,
    int? At = null,
    bool Inverted = false);
