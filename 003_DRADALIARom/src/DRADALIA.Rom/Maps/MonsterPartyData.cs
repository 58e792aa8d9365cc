/*
 * Immutable VoxelData record whose enemy list gives each enemy ID its own minimum and maximum
 * count, beside overall size bounds and flags.
 */
using DRADALIA.Plugins.Records;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace DRADALIA.Rom.Maps
{
    public sealed record MonsterPartyData(
        IReadOnlyList<(Db.ItemId EnemyId, byte MinCount, byte MaxCount)> Enemies,
        Db.ItemId Entity,
        Db.ItemId Loot,
        ushort MinSize,
        ushort MaxSize,
        ushort WanderNode,
        PartyFlags PartyFlags,
        int Dialogue
    ) : VoxelData;
}
