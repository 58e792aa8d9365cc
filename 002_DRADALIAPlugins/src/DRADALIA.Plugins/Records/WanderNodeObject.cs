using System.Collections.Generic;
using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A wander node placed on a map, linked to the nodes listed in
/// <see cref="Next"/>.
/// </summary>
public sealed record WanderNodeObject(
    int Index, Vector3 Position, float Radius, PakVariant Pak,
    FlagGate Visible,
    float WanderRadius,
    float Scatter,
    float Chance,
    int Wait,
    WanderFlags Flags,
    IReadOnlyList<RecordId> Next)
    : MapObject(Index, Position, Radius, Pak, Visible);
