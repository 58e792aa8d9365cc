using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;

namespace DRADALIA.Rom.Quests;

/// <summary>
/// Labels for the flags this engine itself knows about: its flag ranges,
/// cinematics, bosses, party members, key items, world map regions and the
/// flags it reads and writes. The first label given to a flag wins, and
/// flags 0 and 1 are never labelled.
/// </summary>
public static class FlagLabels
{
    public static IReadOnlyDictionary<ushort, string> Read(RomImage rom, GameDb db)
    {
        var tables = EngineTables.Read(rom);

        var names = db.Entities.Select(e => (e.Id, e.Name))
            .Concat(db.DialogEntities.Select(e => (e.Id, e.Name)))
            .Concat(db.Weapons.Select(e => (e.Id, e.Name)))
            .Concat(db.Armor.Select(e => (e.Id, e.Name)))
            .Concat(db.Gear.Select(e => (e.Id, e.Name)))
            .Concat(db.Spells.Select(e => (e.Id, e.Name)))
            .Concat(db.Loot.Select(e => (e.Id, e.Name)))
            .DistinctBy(e => e.Id)
            .ToDictionary(x => x.Id, x => x.Name);

        var labels = new Dictionary<ushort, string>();
        void Add(ushort flag, string label)
        {
            // Flags 0 and 1 are skipped, and TryAdd keeps the first label, so the order of the
            // sections below decides which label a shared flag gets.
            if (flag >= 2) labels.TryAdd(flag, label);
        }

        // Ranges come first, so their labels win over every later source.
        foreach (var range in EngineFlags.Ranges)
            for (var f = range.First; f <= range.Last; f++)
                Add(f, RangeLabel(range, f));

        foreach (var range in EngineFlags.NeverWritten)
            for (var f = range.First; f <= range.Last; f++)
                Add(f, RangeLabel(range, f) + " (never written)");

        var cinematics = Cinematics.Read(rom);
        // ToDictionary throws if two titles share a flag.
        var names2 = db.CinematicTitles
            .ToDictionary(t => t.Flag, t => t.Text.Trim());
        for (var i = 0; i < cinematics.Count; i++)
        {
            var flag = cinematics[i].DoneFlag;
            Add(flag, names2.TryGetValue(flag, out var title)
                ? $"Saw the cinematic “{title}”"
                : $"Saw cinematic {i}");
        }

        foreach (var (boss, flag) in EngineFlags.BossFlags)
            Add(flag, $"Beat {names[boss]}");

        foreach (var p in tables.Party)
        {
            var n = names[p.Member];
            Add(p.Joined, $"{n} is in the party");
            if (p.Left != 0) Add(p.Left, $"{n} left the party");
            Add(p.Died, $"{n} is dead");
        }

        foreach (var key in tables.KeyItems)
            Add(key.Held, $"Has {names.GetValueOrDefault(key.Item, key.Item.ToString())}");

        // Regions are numbered by how far their flag lies past the lowest one.
        var first = tables.Regions.Min(r => r.Flag);
        // Flags 300, 301 and 305 become regions 1, 2 and 6. Regions sharing a flag get one label.
        foreach (var region in tables.Regions.GroupBy(r => r.Flag))
            Add(region.Key, $"World map region {region.Key - first + 1}");

        // Writes come before reads, so a flag in both keeps its write description.
        foreach (var w in EngineFlags.Writes) Add(w.Flag, w.Description);

        foreach (var r in EngineFlags.Reads) Add(r.Flag, r.Description);

        return labels;
    }

    /// <summary>
    /// A range's description, followed by which of its bits the flag is when
    /// the range holds more than one.
    /// </summary>
    internal static string RangeLabel(EngineFlagRange range, int flag) => range.Bits == 1
        ? range.Description
        : $"{range.Description}, bit {flag - range.First} of {range.Bits}";

}
