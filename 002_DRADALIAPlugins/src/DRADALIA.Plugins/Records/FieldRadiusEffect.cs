#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Tags the spell it sits on as an area effect whose radius is
/// <paramref name="Amount"/>, the cast range in hexes.
/// </summary>
public sealed record FieldRadiusEffect(
    Magnitude Amount) : Effect;
