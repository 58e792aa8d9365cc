/*
 * Loads every game-data table from a ROM image into one immutable record. Read decodes the tables
 * one after another: fixed-size record tables go through Flat or Grouped, and the rest go through
 * their own readers. Each string table named in the layout is added to a dictionary, with its keys
 * inserted in sorted order. Flat and Grouped both pass every record through ReadRecord, which
 * checks that the parser consumed exactly the declared byte size. A parser out of step with the
 * format therefore fails on that record instead of misaligning everything after it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRADALIA.Rom.Dialogue;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Db;

/// <summary>Every DHSDB table, decoded from its on-disc format into typed records.</summary>
public sealed record GameDb(
    IReadOnlyList<RomEntityRecord> Entities,
    IReadOnlyList<RomWeaponRecord> Weapons,
    IReadOnlyList<RomArmorRecord> Armor,
    IReadOnlyList<RomSpellRecord> Spells,
    IReadOnlyList<GearRecord> Gear,
    IReadOnlyList<RomLootRecord> Loot,
    IReadOnlyList<RomShopRecord> Shops,
    IReadOnlyList<DialogEntityRecord> DialogEntities,
    GameStateFunnelTable GameStateFunnel,
    IReadOnlyList<FlaggedText> Journal,
    IReadOnlyList<FlaggedText> CinematicTitles,
    IReadOnlyList<IReadOnlyList<Caption>> Captions,
    IReadOnlyList<CampEncounter> CampEncounters,
    IReadOnlyDictionary<RomStringTable, IReadOnlyList<string>> Strings)
{
    /// <summary>
    /// The reader is passed by ref so each parse advances the caller's position, which ReadRecord
    /// measures before and after.
    /// </summary>
    private delegate T RecordParser<out T>(ref RecordReader reader);

    /// <summary>
    /// The integers are groups per table and bytes per record. For example, Entities expects 7
    /// groups of 136-byte records.
    /// </summary>
    public static GameDb Read(RomImage rom) => new(
        Entities:         Grouped<RomEntityRecord>(rom, DbTable.Entities, 7, 136, RomEntityRecord.Read),
        Weapons:          Grouped<RomWeaponRecord>(rom, DbTable.Weapons, 11, 48, RomWeaponRecord.Read),
        Armor:            Grouped<RomArmorRecord>(rom, DbTable.Armor, 2, 48, RomArmorRecord.Read),
        Spells:           Grouped<RomSpellRecord>(rom, DbTable.Spells, 6, 36, RomSpellRecord.Read),
        Gear:             Grouped<GearRecord>(rom, DbTable.Items, 11, 44, GearRecord.Read),
        Loot:             Flat<RomLootRecord>(rom, DbTable.Chests, 56, RomLootRecord.Read),
        Shops:            Flat<RomShopRecord>(rom, DbTable.Shops, 108, RomShopRecord.Read),
        DialogEntities:   Flat<DialogEntityRecord>(rom, DbTable.DialogEntities, 24, DialogEntityRecord.Read),
        GameStateFunnel:  GameStateFunnelTable.Read(rom.Table(DbTable.GameStateFunnel)),
        Journal:          FlaggedText.ReadList(rom.Table(DbTable.Journal), wideLengths: true),
        CinematicTitles:  FlaggedText.ReadList(rom.Table(DbTable.TheatreMenu), wideLengths: false),
        Captions:         CinematicText.Read(rom.Table(DbTable.CinematicTextIndex), rom.Table(DbTable.CinematicText)),
        CampEncounters:   CampEncounter.ReadAll(rom.Table(DbTable.CampEncounters)),
        Strings:          rom.Layout.StringTables.Keys.Order()
                             .ToDictionary(t => t, t => (IReadOnlyList<string>)RomStringBlock.Read(rom, t)));

    private static IReadOnlyList<T> Flat<T>(RomImage rom, DbTable table, int size, RecordParser<T> parse)
    {
        var reader = new RecordReader(rom.Table(table));
        // The leading count fixes the array length, so exactly that many records are read and any
        // trailing bytes are ignored.
        var records = new T[reader.Count()];
        for (var i = 0; i < records.Length; i++) records[i] = ReadRecord(ref reader, size, parse);
        return records;
    }

    // Counts are redundant: a header count, then one byte per group. The group counts must add up to the
    // header count, or the table is rejected.
    private static IReadOnlyList<T> Grouped<T>(RomImage rom, DbTable table, int groupCount, int size, RecordParser<T> parse)
    {
        var reader = new RecordReader(rom.Table(table));
        var expected = reader.Count();
        // The header count is only a capacity hint here and is checked against the total once
        // reading ends.
        var records = new List<T>(expected);
        for (var g = 0; g < groupCount; g++)
        {
            // Each group's count is read just before its records, so counts and records alternate
            // in the table.
            var count = reader.Count();
            for (var i = 0; i < count; i++) records.Add(ReadRecord(ref reader, size, parse));
        }
        // With a header of 10 and groups holding 4, 3 and 2 records, the total is 9 and the table
        // is rejected.
        if (records.Count != expected)
            throw new InvalidDataException($"{table} header says {expected} records, but its groups hold {records.Count}.");
        return records;
    }

    private static T ReadRecord<T>(ref RecordReader r, int size, RecordParser<T> parse)
    {
        var start = r.Position;
        var record = parse(ref r);
        // A parser that reads 132 bytes of a 136-byte entity record throws here with "read 132
        // bytes, not 136".
        if (r.Position - start != size)
            throw new System.InvalidOperationException($"{typeof(T).Name} parser read {r.Position - start} bytes, not {size}.");
        return record;
    }
}
