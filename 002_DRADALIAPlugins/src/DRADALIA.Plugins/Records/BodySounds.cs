namespace DRADALIA.Plugins.Records;


/// <summary>Sound keys for a body kind.</summary>
public sealed record BodySounds(
    int Kind,
    IReadOnlyList<SoundKey> Keys);
