namespace DRADALIA.Plugins.Records;

/// <summary>Sends the target home.</summary>
public sealed record BanishEffect : Effect;
