namespace DRADALIA.Plugins.Records;

/// <summary>Phase revelation. Two variants: report target's sun or
/// moon sign.
/// <para>
/// <paramref name="Sun"/> — reveal the sun sign; if false, the
/// moon sign.
/// </para>
/// </summary>
public sealed record RevealPhaseEffect(bool Sun) : Effect;
