namespace DRADALIA.Plugins.Records;

/// <summary>The carrier intercepts a death save against this character —
/// dodging it.
/// </summary>
public sealed record CheatDeathEffect : Effect;
