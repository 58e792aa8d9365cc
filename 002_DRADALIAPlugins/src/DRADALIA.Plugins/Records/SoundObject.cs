using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A sound emitter placed on a map.
/// </summary>
public sealed record SoundObject(
    int Index, Vector3 Position, float Radius, PakVariant Pak,
    FlagGate Visible,
    RecordId Sound,
    float Volume,
    float MinWait,
    float MaxWait,
    SoundFlags Flags) : MapObject(Index, Position, Radius, Pak, Visible);
