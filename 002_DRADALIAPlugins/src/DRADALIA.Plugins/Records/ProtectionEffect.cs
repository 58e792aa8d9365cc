#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Grants damage-reducing protection of <paramref name="Amount"/>.
/// When <paramref name="Leaves"/> is set the protection is temporary and
/// ends at that round; when null the protection is permanent.
/// </summary>
public sealed record ProtectionEffect(
    Magnitude Amount,
    Magnitude? Leaves = null) : Effect;
