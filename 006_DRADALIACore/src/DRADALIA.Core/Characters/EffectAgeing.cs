namespace DRADALIA.Core.Characters;

/// <summary>
/// What one ageing pass does: the damage the effects deal on the way, the
/// hp they restore there, and whether the character died of it.
/// </summary>
public readonly record struct EffectAgeing(int Damage, int Healed, bool Died);
