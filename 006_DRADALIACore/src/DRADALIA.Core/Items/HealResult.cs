namespace DRADALIA.Core.Items;

/// <summary>
/// The outcome of a heal, with the amount healed.
/// </summary>
public readonly record struct HealResult(HealOutcome Outcome, int Amount = 0);
