#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Flat bonus or penalty to a NPC's morale.
/// </summary>
public sealed record MoraleEffect(
    Magnitude Amount) : Effect;
