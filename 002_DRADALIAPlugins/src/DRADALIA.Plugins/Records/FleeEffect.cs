namespace DRADALIA.Plugins.Records;

/// <summary>Sends the target fleeing.</summary>
public sealed record FleeEffect : Effect;
