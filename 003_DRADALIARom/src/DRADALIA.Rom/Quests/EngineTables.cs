/*
 * Reads the engine's fixed lookup tables out of a ROM image and returns them as one immutable
 * record. Each table has its own end rule: 0xFFFF-terminated rows checked by Rows, a zero or -1
 * sentinel, or parallel arrays that must match in length. The entity list is read first because
 * party rows hold indexes into it. Inconsistent party, key item or ending data raises
 * InvalidDataException.
 */
using System.IO;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;

namespace DRADALIA.Rom.Quests;

public sealed record EngineTables(
    IReadOnlyList<ItemId> EntityList,
    IReadOnlyList<PartyMemberFlags> Party,
    IReadOnlyList<RomKeyItemFlags> KeyItems,
    IReadOnlyList<RegionChunk> Regions,
    IReadOnlyList<ushort> CampDialogueFlags,
    IReadOnlyDictionary<int, ushort> ScriptBattleFlags,
    IReadOnlyList<int> CampfireScenes,
    IReadOnlyDictionary<int, ScriptEnding> ScriptEndings,
    int GameOverScript,
    IReadOnlyList<WorldMapPiece> WorldMap)
{
    private const ushort End = 0xFFFF;

    public static EngineTables Read(RomImage rom)
    {
        var entityList = rom.Table(CodeTable.EntityList).ToArray()
            .Select(b => ItemId.Of(DbType.Entity, b)).ToList();

        var rows = Rows(Be.U16s(rom.Table(CodeTable.PartyFlags)), 3, CodeTable.PartyFlags);
        // ToDictionary throws if two death rows name the same member index.
        var deaths = Rows(Be.U16s(rom.Table(CodeTable.PartyDeathFlags)), 2, CodeTable.PartyDeathFlags)
            .ToDictionary(r => r[0], r => r[1]);
        // Requires exactly one death row for each party row, matched on the member index in column
        // 0.
        if (rows.Count != deaths.Count || rows.Any(r => !deaths.ContainsKey(r[0])))
            throw new InvalidDataException("The party and death flag tables name different members.");
        // Column 0 is an index into the entity list, not an item id, so it is resolved through
        // entityList.
        var party = rows.Select(r => new PartyMemberFlags(entityList[r[0]], r[1], r[2], deaths[r[0]])).ToList();

        var held = Be.U16s(rom.Table(CodeTable.KeyItemFlags));
        var items = Be.U16s(rom.Table(CodeTable.KeyItems));
        var taken = Be.U16s(rom.Table(CodeTable.KeyItemRegionFlags));
        // The three key item tables are parallel arrays, joined by position.
        if (held.Length != items.Length || taken.Length != items.Length)
            throw new InvalidDataException("The key item tables differ in length.");
        var keyItems = items.Select((item, i) => new RomKeyItemFlags(new ItemId(item), held[i], taken[i])).ToList();

        var regions = new List<RegionChunk>();
        var regionData = rom.Table(CodeTable.RegionFlags);
        // Rows are 12 bytes: x, z and flag as 32-bit values.
        for (int p = 0; ; p += 12)
        {
            var x = Be.U32(regionData, p);
            var z = Be.U32(regionData, p + 4);
            var flag = Be.U32(regionData, p + 8);
            // The first row with any zero field ends the table, so a real region can never have a
            // zero coordinate.
            if (x == 0 || z == 0 || flag == 0) break;
            regions.Add(new RegionChunk((int)x, (int)z, (ushort)flag));
        }

        var dialogue = Be.U16s(rom.Table(CodeTable.CampDialogueFlags)).TakeWhile(f => f != End).ToList();

        var battles = Rows(Be.U16s(rom.Table(CodeTable.ScriptBattleFlags)), 2, CodeTable.ScriptBattleFlags)
            .ToDictionary(r => (int)r[0], r => r[1]);

        var campfire = new List<int>();
        var data = rom.Table(CodeTable.CampfireScenes);
        for (int p = 0; ; p += 4)
        {
            var scene = (int)Be.U32(data, p);
            // An all-ones word casts to -1 and marks the end.
            if (scene == -1) break;
            campfire.Add(scene);
        }

        var endings = new Dictionary<int, ScriptEnding>();
        var endingData = rom.Table(CodeTable.ScriptEndings);
        for (int p = 0; ; p += 8)
        {
            var script = (int)Be.U32(endingData, p);
            if (script == -1) break;
            // Rows are 8 bytes; bytes 4 and 5 are skipped and the ending is read from bytes 6 and
            // 7.
            var ending = Be.U16(endingData, p + 6);
            // Add throws on a repeated script number.
            endings.Add(script, Enum.IsDefined((ScriptEnding)ending)
                ? (ScriptEnding)ending
                : throw new InvalidDataException($"Script {script} has an unknown ending, {ending}."));
        }

        var gameOver = (int)Be.U32(rom.Table(CodeTable.GameOverScenes), 0);

        // Rows of four values run until the first row that is all zero.
        var worldMap = Be.U16s(rom.Table(CodeTable.WorldMapPieces)).Chunk(4)
            .TakeWhile(r => r.Any(v => v != 0)).Select(r => new WorldMapPiece(r[0], r[1], r[2], r[3])).ToList();

        return new EngineTables(entityList, party, keyItems, regions, dialogue,
            battles, campfire, endings, gameOver, worldMap);
    }

    /// <summary>
    /// Splits a table into rows of the given width. The table must end with
    /// its only row that starts with 0xFFFF; that row is not returned.
    /// </summary>
    private static List<ushort[]> Rows(ushort[] values, int width, CodeTable table)
    {
        var rows = values.Chunk(width).ToList();
        // FindIndex finds the first 0xFFFF row, so an earlier one fails the check below.
        var end = rows.FindIndex(r => r[0] == End);
        if (end != rows.Count - 1)
            throw new InvalidDataException($"The {table} table doesn't end where expected.");
        return rows[..end];
    }
}
