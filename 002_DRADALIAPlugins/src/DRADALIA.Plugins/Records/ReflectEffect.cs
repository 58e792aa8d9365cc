namespace DRADALIA.Plugins.Records;

/// <summary>Bounce effects. <see cref="Amount"/> sets how many
/// effects get bounced back.
/// </summary>
public sealed record ReflectEffect(Magnitude Amount) : Effect;
