using System;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records
{
// A lootable/interactive prop with its loot source and lock/trap state. `Opened` and
// `Exploded` name the records for the container once opened / exploded.
public sealed record ContainerObject(int Index, Vector3 Position, float Radius, PakVariant Pak, FlagGate Visible,
                                     ContainerKind Kind, RecordId? Opened, RecordId? Exploded, int LockLevel,
                                     int TrapLevel, RecordId? Loot, int Gold, RecordId? Item,
                                     float Reach = 2f) : MapObject(Index, Position, Radius, Pak, Visible)
{
    /// <summary>How close the player stands to use it; 2 by default.</summary>
    public float Reach { get; init; } = Reach;
}
}
