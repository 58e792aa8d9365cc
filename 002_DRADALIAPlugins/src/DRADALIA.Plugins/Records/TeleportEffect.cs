namespace DRADALIA.Plugins.Records;

/// <summary>Teleports the target.</summary>
public sealed record TeleportEffect : Effect;
