#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Reduces incoming damage of the magic school <paramref name="School"/>
/// to its subject by <paramref name="Amount"/>.
/// </summary>
public sealed record WardEffect(
    MagicSchool School,
    Magnitude Amount) : Effect;
