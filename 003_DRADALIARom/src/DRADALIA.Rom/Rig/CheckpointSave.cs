/*
 * Turns an emulator checkpoint into a SaveGame of the plugins' records. Convert finds the party's
 * chunk in the plugins' map sets, copies time, gold and weather, and maps flags, characters, items
 * and chart memories onto record IDs. Memory can also be called on its own. Memory and Convert
 * share a problem list: a memory that can't be carried over is recorded there and dropped, while a
 * missing chunk under the party itself throws. Characters and items go through the Character and
 * Item helpers, and weather numbers go through Name.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;
using DRADALIA.Rom.Import;

namespace DRADALIA.Rom.Rig;

/// <summary>An emulator checkpoint made into a save of the plugins' records.</summary>
public static class CheckpointSave
{
    /// <summary>The flags below this are plain bits; the rest the network derives.</summary>
    private const int PlainFlags = 5001;
    /// <summary>
    /// Memory kinds from this number up to one below it plus SkillSlots.Count are skill checks, and
    /// the skill is the offset from here: kind 75 is skill 2.
    /// </summary>
    private const int FirstSkillCheck = 73;
    /// <summary>
    /// These arrays are indexed by the checkpoint's weather numbers through Name, and a number past
    /// the end is kept as its digits.
    /// </summary>
    private static readonly string[] Kinds = ["Clear", "Fog", "Precipitation"];
    private static readonly string[] Falls = ["None", "Rain", "Snow"];

    /// <summary>The name a checkpoint's game goes by: its file's.</summary>
    public static string Label(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>The checkpoint as a save. Throws <see cref="InvalidDataException"/> when the plugins
    /// have no chunk where the party stands.</summary>
    public static SaveGame Convert(AresCheckpoint checkpoint, PluginSet plugins, string? label = null, ICollection<string>? problems = null)
    {
        // Without a caller's list, the reasons Memory gives for dropped memories are still
        // gathered, then lost.
        problems ??= new List<string>();
        var place = checkpoint.Place;
        var mapSet = RecordId.Decimal("mapset", place.MapSet);
        // The party's own chunk must exist, unlike a memory's, whose missing chunk only drops that
        // memory.
        var chunk = plugins.TryGet<MapSetRecord>(mapSet)?.Chunk(place.Row, place.Column)
            ?? throw new InvalidDataException($"{mapSet} has no chunk {place.Row},{place.Column}, where the checkpoint's party stands.");
        var flags = checkpoint.Flags;
        var weather = checkpoint.Weather;
        // Facing is stored negated. Flags from 2 up to one below the lesser of the flag count and
        // PlainFlags become flag records, so with 6000 flags read, flags 2 to 5000 are checked,
        // and fewer than two flags give none. Memories that Memory turns to null are dropped by
        // OfType.
        return new()
        {
            Label = label,
            Plugins = plugins.Plugins.Select(p => new SavedPlugin(p.Manifest.Id, p.Manifest.Version)).ToList(),
            PlayTime = checkpoint.PlayTime,
            Time = checkpoint.Time,
            Place = new SavePlace(mapSet, chunk.Name, place.Position, -place.Facing),
            // Flag 1 is always set, so it isn't kept.
            Flags = Enumerable.Range(2, Math.Max(0, Math.Min(flags.Count, PlainFlags) - 2)).Where(f => flags[f]).Select(DbRecordIds.Flag).ToList(),
            Party = new()
            {
                Gold = checkpoint.Gold,
                Members = checkpoint.Party.Select(Character).ToList(),
                Kept = checkpoint.Kept.Select(Character).ToList(),
                Inventory = checkpoint.Inventory.Select(s => { var item = Item(s.Item); return new SaveStack(item.Item, s.Quantity) { Battery = item.Battery, Charges = item.Charges }; }).ToList(),
            },
            Memories = checkpoint.Memories.Select(m => Memory(m, plugins, problems)).OfType<SaveMemory>().ToList(),
            Weather = new SaveWeather(Name(Kinds, weather.Kind), Name(Falls, weather.Precipitation), weather.Intensity, weather.Fog,
                weather.Storm, weather.Wind, Name(Falls, weather.Falling), weather.FallIntensity, weather.FogTime),
        };
    }

    /// <summary>A chart entry as the memory of its map object; null, with the reason in
    /// <paramref name="problems"/>, where the plugins don't place it or have no word for its kind.</summary>
    public static SaveMemory? Memory(CheckpointMemory memory, PluginSet plugins, ICollection<string> problems)
    {
        var mapSet = RecordId.Decimal("mapset", memory.MapSet);
        var chunk = plugins.TryGet<MapSetRecord>(mapSet)?.Chunk(memory.Row, memory.Column);
        if (chunk == null)
        {
            problems.Add($"{mapSet} has no chunk {memory.Row},{memory.Column}, so the memory of its object {memory.Index} isn't kept.");
            return null;
        }
        // The chart entry's index within the chunk's map names the object's voxel record.
        var mapObject = MapRecord.VoxelId(chunk.Map, memory.Index);
        // This keeps the 32 bits as they are, so a value above int.MaxValue turns negative rather
        // than overflowing.
        int value = unchecked((int)memory.Value);
        // Kind 9 holds a float's bits, stored as hundredths, so the bits of 0.25 give 25. The
        // skill-check range starts at FirstSkillCheck, which none of the single kinds reach.
        var saved = memory.Type switch
        {
            9 => new SaveMemory(mapObject, "RandomLine", (int)MathF.Round(BitConverter.Int32BitsToSingle(value) * 100), memory.Lifetime),
            >= FirstSkillCheck and < FirstSkillCheck + SkillSlots.Count =>
                new SaveMemory(mapObject, "SkillCheck", value, memory.Lifetime) { Skill = memory.Type - FirstSkillCheck },
            1 => new SaveMemory(mapObject, "Opened", value, memory.Lifetime),
            5 => new SaveMemory(mapObject, "Beaten", value, memory.Lifetime),
            0 => new SaveMemory(mapObject, "PutOut", value, memory.Lifetime),
            _ => null,
        };
        if (saved == null) problems.Add($"{mapObject} remembers kind {memory.Type}, which has no word in the saves.");
        return saved;
    }

    private static SaveCharacter Character(CheckpointCharacter c)
    {
        // Negative skill bases become null before the list is split into general, weapon and
        // shield skills.
        var (skills, weapons, shield) = SkillSlots.Split(c.SkillBase.Select(l => l < 0 ? null : (int?)l).ToList());
        return new SaveCharacter(RecordId.Hex("entity", c.Id))
        {
            TotalExp = c.TotalExp,
            SpendableExp = c.SpendableExp,
            Trained = SaveStats.From(c.Trained),
            Current = SaveStats.From(c.Current),
            Skills = skills,
            WeaponSkills = weapons,
            ShieldSkill = shield,
            Weapon = c.Weapon is { } w ? Item(w) : null,
            Armor = c.Armor is { } a ? Item(a) : null,
            Shield = c.Shield is { } s ? Item(s) : null,
            Gear = c.Gear.OfType<CheckpointItem>().Select(Item).ToList(),
            Spells = c.Spells.Select(s => new KnownSpell(RecordId.Hex("spell", s.Id), s.Level)).ToList(),
        };
    }

    /// <summary>An item; a Stamina mod's amount is its battery.</summary>
    private static SaveItem Item(CheckpointItem item) => new(DbRecordIds.Item(item.Id))
    {
        Battery = item.StatMod is (5, var amount) ? amount : null,
        Charges = item.Charges,
    };

    /// <summary>
    /// Invariant culture keeps an unnamed number such as 7 as plain digits on any system.
    /// </summary>
    private static string Name(string[] names, int value) => value >= 0 && value < names.Length ? names[value] : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
