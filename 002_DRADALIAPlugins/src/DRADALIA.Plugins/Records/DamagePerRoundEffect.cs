#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Inflicts <paramref name="Dice"/> as untyped damage to its subject every round.
/// </summary>
public sealed record DamagePerRoundEffect(
    Dice Dice) : Effect;
