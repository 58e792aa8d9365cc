using System.Collections.Generic;
using System.Numerics;
using DRADALIA;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// One enemy slot in a <see cref="MonsterPartyObject"/>'s roster.
/// </summary>
public sealed record PartyEnemy(
    RecordId Entity,
    int Min, int Max);

/// <summary>
/// A monster party placed on a map.
/// </summary>
public sealed record MonsterPartyObject(
    int Index, Vector3 Position, float Radius, PakVariant Pak,
    FlagGate Visible,
    IReadOnlyList<PartyEnemy> Enemies,
    RecordId Entity,
    RecordId? Loot,
    int MinSize,
    int MaxSize,
    RecordId? Home,
    PartyFlags Flags,
    RecordId? Dialogue,
    RecordId? BattleFlag)
    : MapObject(Index, Position, Radius, Pak, Visible);
