namespace DRADALIA.Plugins.Records;


/// <summary>Frac/request pair mapping to a list of sound IDs.</summary>
public sealed record SoundKey(
    int Frac,
    int Request,
    IReadOnlyList<RecordId> Sounds);    // sound IDs
