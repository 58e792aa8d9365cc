namespace DRADALIA.Plugins.Records;

/// <summary>Reports the target's aura.
/// </summary>
public sealed record SenseAuraEffect : Effect;
