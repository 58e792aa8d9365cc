/*
 * Converts between CONTROLLER.PAK save notes and the plugins' SaveGame records, in both
 * directions. Read picks the notes carrying the game and company codes and decodes each one, and
 * Write checks the slot letter and writes an encoded note. ToSave turns a decoded PakSave into
 * records. FromSave builds a PakSave from records: it throws where no note can be made and adds to
 * problems whatever is dropped or altered. The ROM's item tables, the entity list and the spell
 * groups read in the constructor fix the slot layouts that both directions share. Minimap bits are
 * numbered by walking MinimapImporter.MapSets in the same order each way.
 */
using System.Globalization;
using System.IO;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Import;
using DRADALIA.Rom.Quests;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// CONTROLLER.PAK saves, read into the plugins' save records and written back
/// from them. What a Pak can't keep, and what it can't fill, is in "problems".
/// </summary>
public sealed class PakSaves
{
    /// <summary>
    /// Read takes only notes with both this game code and this company code, and Write stamps both
    /// on every note it writes.
    /// </summary>
    public const string Game = "NAYE";
    public const string Company = "78";
    /// <summary>
    /// Encoded to 16 font characters as the note's name; the slot letter becomes its 4-character
    /// extension.
    /// </summary>
    public const string NoteName = "CHRONICLES";
    /// <summary>The note extensions a save may be written under.</summary>
    public const string Slots = "ABCDEFGHIJKLMNOP";

    /// <summary>How far behind and above the player the camera is saved.</summary>
    private const float CameraBack = 5f;
    /// <summary>
    /// FromSave puts the camera at the position plus the negated heading times CameraBack on the
    /// ground plane, raised by CameraUp: for position (0,0,0) and heading (0,1) that is (0,2.3,5).
    /// </summary>
    private const float CameraUp = 2.3f;

    /// <summary>Which black the thumbnail's unseen pixels are.</summary>
    private const ushort Black = 1;

    /// <summary>
    /// A precipitation name's index here is its saved fall number; a name not in the list is
    /// written as 0.
    /// </summary>
    private static readonly string[] Falls = ["None", "Rain", "Snow"];
    /// <summary>
    /// Compared against a gear stat mod's stat: for Stamina mods the amount carries the item's
    /// battery instead of a fixed bonus.
    /// </summary>
    private static readonly RecordId StaminaStat = RecordId.Decimal("stat", StaminaStatNumber);
    /// <summary>
    /// Indexed by the stat indices in PakSheet.StatOrder, only to name a stat in a problem message.
    /// </summary>
    private static readonly string[] StatNames =
        ["Intelligence", "Willpower", "Dexterity", "Endurance", "Strength", "Stamina", "Level"];

    private readonly PluginSet _plugins;
    /// <summary>
    /// Item numbers of reserved items; an item's position in this list is its index into
    /// PakSave.Reserved.
    /// </summary>
    private readonly List<ushort> _reserved;
    /// <summary>
    /// Item numbers of key gear; an item's position here is its slot in PakSave.KeyGear.
    /// </summary>
    private readonly List<ushort> _keyGear;
    /// <summary>The entity each of the note's kept slots holds.</summary>
    private readonly List<int> _keptEntities;

    /// <summary>Each school's spells, in slot order.</summary>
    private readonly Dictionary<MagicSchool, IReadOnlyList<RecordId>> _spellGroups;

    /// <summary>
    /// FromSave requires this entity number in the first party slot, and Sheet also keeps three
    /// extra schools for it.
    /// </summary>
    private const int Alaron = 575;
    /// <summary>
    /// Matched against a PakItem's stat number in Worn to read a Stamina mod back as a battery.
    /// </summary>
    private const int StaminaStatNumber = 5;

    /// <summary>The kind of the first skill check memory.</summary>
    private const int FirstSkillCheck = 73;

    public PakSaves(PluginSet plugins, RomImage rom)
    {
        _plugins = plugins;
        var table = ItemTables.Read(rom);
        _reserved = table.ReservedItems.Select(i => i.Value).ToList();
        _keyGear = table.KeyEquipment.Select(i => i.Value).ToList();
        var entities = EngineTables.Read(rom).EntityList;
        // One entity number per kept position, taken from the ROM's entity list; FromSave fills
        // the kept slots in this order.
        _keptEntities = CharacterImporter.KeptMemberPositions.Select(p => (int)entities[p].Value).ToList();
        // The spells with a known slot, grouped by school in slot order.
        _spellGroups = _plugins.All<SpellRecord>("spell")
            .Where(s => s.Position != null)
            .GroupBy(s => s.School)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<RecordId>)g
                .OrderBy(s => s.Position).Select(s => s.Id).ToList());
    }

    /// <summary>
    /// An entity with no record, or a record with no school, counts as None; Decode and Encode both
    /// use this for the note's layout.
    /// </summary>
    public MagicSchool SchoolOf(int entity) =>
        _plugins.TryGet<EntityRecord>(RecordId.Hex("entity", entity))?.School ?? MagicSchool.None;

    public PakSave Decode(ReadOnlySpan<byte> note) => PakSave.Decode(note, SchoolOf);
    public byte[] Encode(PakSave save) => save.Encode(SchoolOf);

    public IReadOnlyList<(char Slot, PakSave Save)> Read(ControllerPak pak)
    {
        var saves = new List<(char, PakSave)>();
        // Notes from other games on the same Pak are skipped.
        foreach (var note in pak.Notes.Where(n => n.Game == Game && n.Company == Company))
        {
            // An extension that decodes to exactly one character is the slot; anything else is
            // reported as '?'.
            char slot = FontText.Decode(note.Extension) is [var c] ? c : '?';
            saves.Add((slot, Decode(pak.ReadNote(note))));
        }
        return saves;
    }

    public void Write(ControllerPak pak, char slot, PakSave save)
    {
        // The check is ordinal, so a lowercase 'a' is rejected.
        if (!Slots.Contains(slot, StringComparison.Ordinal))
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "A slot is one of ABCDEFGHIJKLMNOP.");
        pak.WriteNote(Game, Company, FontText.Encode(NoteName, 16), FontText.Encode(slot.ToString(), 4), Encode(save));
    }

    /// <summary>
    /// The original's save, as records. The character's name is saved only when
    /// it's not the entity's own.
    /// </summary>
    public SaveGame ToSave(PakSave pak, string? label = null, ICollection<string>? problems = null)
    {
        // Without a caller's collection, problems still gather but nobody sees them.
        problems ??= new List<string>();
        var place = pak.Place;
        var mapSet = RecordId.Decimal("mapset", place.MapSet);
        // A missing map set or chunk gives null: a problem is noted, and the place is still saved
        // under a name built from the row and column alone.
        var chunk = _plugins.TryGet<MapSetRecord>(mapSet)?.Chunk(place.Row, place.Column);
        if (chunk == null)
            problems.Add($"{mapSet} has no chunk {place.Row},{place.Column}, where the player is.");

        // Empty party slots are skipped, and order is kept, so the first filled sheet becomes
        // member 0 and takes Alaron's name and extra spells.
        var members = pak.Party.OfType<PakSheet>().ToList();
        var inventory = new List<SaveStack>();
        // A general slot with no item or a zero quantity is empty.
        foreach (var stack in pak.Inventory.Where(s => s.Quantity > 0 && s.Item != null))
            inventory.Add(Stack(stack.Item!, stack.Quantity));
        // Each reserved count above zero becomes one stack of that item, with the charges of its
        // spell bonus, or 0 without one: a count of 7 at index 3 gives a stack of 7 of
        // _reserved[3].
        for (int i = 0; i < _reserved.Count; i++)
            if (pak.Reserved[i] > 0)
                inventory.Add(Stack(new PakItem(_reserved[i],
                        Bonuses(DbRecordIds.Item(_reserved[i]))?.Spell?.Charges ?? 0), pak.Reserved[i]));
        // A key item is held when its flag is set and becomes a stack of one. The flag itself also
        // stays in Flags.
        inventory.AddRange(KeyItems().Where(k => pak.Flags.Contains(k.Number))
            .Select(k => new SaveStack(k.Id, 1)));
        // Each filled key gear slot is a single item.
        inventory.AddRange(pak.KeyGear.OfType<PakItem>().Select(g => Stack(g, 1)));

        return new()
        {
            Label = label,
            Plugins = _plugins.Plugins.Select(p => new SavedPlugin(p.Manifest.Id, p.Manifest.Version)).ToList(),
            PlayTime = pak.PlayTime,
            Time = pak.Clock,
            Place = new SavePlace(mapSet, chunk?.Name ?? new ChunkEntry(place.Row, place.Column, null, null, default, 0).Name, place.Position, -place.Facing),
            // Flag 1 is always written, so it isn't kept.
            Flags = pak.Flags.Where(f => f >= 2).Order().Select(DbRecordIds.Flag).ToList(),
            Party = new()
            {
                Gold = pak.Gold,
                Members = members.Select((m, i) => Character(m, i == 0 ? pak : null, problems)).ToList(),
                Kept = pak.Kept.OfType<PakSheet>()
                    .Where(k => members.All(m => m.Entity != k.Entity))
                    .Select(k => Character(k, null, problems)).ToList(),
                Inventory = inventory,
            },
            Memories = pak.Chart.Used.Select(m => CheckpointSave.Memory(m, _plugins, problems))
                .OfType<SaveMemory>().ToList(),
            Minimaps = SavedMinimaps(pak.Minimaps),
        };
    }

    /// <summary>
    /// The Pak's note, from records: the party with Alaron first, the place and
    /// camera, the flags, the inventory split into general, reserved and key
    /// gear slots, the weather, the minimaps' bits and the map memories.
    /// </summary>
    public PakSave FromSave(SaveGame save, ICollection<string>? problems = null)
    {
        problems ??= new List<string>();
        // With no place the note is written at the new-game arrival, which adds its own problem.
        var place = save.Place ?? NewGamePlace(problems);
        var members = save.Party.Members;
        // Count is tested before members[0] is read, so an empty party throws this message and not
        // an index error.
        if (members.Count is < 1 or > 4 || Number(members[0].Entity) != Alaron)
            throw new InvalidDataException(
                "The original's save has Alaron first, and at most four in the party.");
        var mapSet = _plugins.TryGet<MapSetRecord>(place.MapSet)
            ?? throw new InvalidDataException($"No plugin has {place.MapSet}.");
        var chunk = mapSet.Chunks.FirstOrDefault(c => c.Name == place.Chunk)
            ?? throw new InvalidDataException($"{place.MapSet} has no chunk {place.Chunk}.");

        // Negated back, undoing ToSave's negation of the facing.
        var heading = -place.Heading;
        // Flag 1 is always set, matching ToSave's dropping of flags below 2.
        var flags = new HashSet<int> { 1 };
        foreach (var id in save.Flags)
        {
            int number = Number(id);
            // Only numbers below 5001 are kept as flags; every other flag is reported and dropped.
            if (number < 5001) flags.Add(number);
            else problems.Add($"{id} isn't a plain flag, which is all the original saves.");
        }

        SaveCharacter alaron = members[0];
        // The saved name wins, then the entity record's name, then the literal "Alaron".
        string alaronName = alaron.Name ?? _plugins.TryGet<EntityRecord>(alaron.Entity)?.Name ?? "Alaron";
        // Four party slots, and those past the member count stay null.
        var party = new PakSheet[4];
        for (int i = 0; i < members.Count; i++)
            party[i] = Sheet(members[i], true, problems);

        var kept = _keptEntities.Select(e =>
        {
            // Each kept slot takes the first character with its entity, party members first, so a
            // party member is written into its kept slot too, without effect or potion slots.
            SaveCharacter? c = members.Concat(save.Party.Kept).FirstOrDefault(c => Number(c.Entity) == e);
            return c == null ? null : Sheet(c, false, problems);
        }).ToArray();

        var stacks = new List<PakStack>();
        var reserved = new int[80];
        var keyGear = new PakItem[13];
        var keyItems = KeyItems().ToDictionary(k => k.Id, k => k.Number);
        foreach (var stack in save.Party.Inventory)
        {
            int item = Number(stack.Item);
            // Checked in order: key item sets its flag; reserved adds to its count, capped at 255
            // without a problem (200 plus 100 gives 255); key gear fills its slot, and a later
            // stack replaces it; anything else takes a general slot.
            if (keyItems.TryGetValue(stack.Item, out int flag)) flags.Add(flag);
            else if (_reserved.IndexOf((ushort)item) is >= 0 and var block) reserved[block] = Math.Min(reserved[block] + stack.Quantity, 255);
            else if (_keyGear.IndexOf((ushort)item) is >= 0 and var slot) keyGear[slot] = Item(new SaveItem(stack.Item) { Battery = stack.Battery, Charges = stack.Charges });
            else if (stacks.Count == 128)
                problems.Add($"{stack.Item} doesn't fit: the inventory has 128 general slots.");
            else
            {
                // Unlike reserved counts, a capped general stack is reported.
                if (stack.Quantity > 255) problems.Add($"{stack.Item}'s stack of {stack.Quantity} is saved as 255.");
                stacks.Add(new PakStack(Math.Min(stack.Quantity, 255), Item(new SaveItem(stack.Item) { Battery = stack.Battery, Charges = stack.Charges })));
            }
        }
        while (stacks.Count < 128) stacks.Add(new PakStack(0, null));

        // 2048 pixels, every one Black; no image is drawn.
        var thumbnail = new ushort[2048];
        Array.Fill(thumbnail, Black);

        // Portraits hold the four members' entity numbers, 0 where empty. Weather values are
        // scaled by 1000 and truncated, so an intensity of 0.4567 becomes 456. AlaronSpells is
        // Necromancy, Star and Naming end to end, each as long as its group, the layout Character
        // reads back by offset.
        return new PakSave
        {
            PlayTime = save.PlayTime,
            Portraits = Enumerable.Range(0, 4).Select(i =>
                    i < members.Count ? (ushort)Number(members[i].Entity) : (ushort)0).ToList(),
            Name = alaronName,
            Place = new PakPlace(place.Position, heading,
                place.Position + new System.Numerics.Vector3(heading.X, 0, heading.Y) * CameraBack
                               + new System.Numerics.Vector3(0, CameraUp, 0),
                chunk.Row, chunk.Column, Number(place.MapSet)),
            Flags = flags,
            Thumbnail = thumbnail,
            Minimaps = MinimapBits(save.Minimaps, problems),
            Clock = save.Time,
            Gold = save.Party.Gold,
            Party = party,
            AlaronName = alaronName,
            AlaronSpells = new[] { MagicSchool.Necromancy, MagicSchool.Star, MagicSchool.Naming }
                .SelectMany(s => Levels(alaron, s, Group(s).Count)).ToList(),
            Kept = kept,
            Inventory = stacks,
            Reserved = reserved,
            KeyGear = keyGear,
            Weather = save.Weather == null ? new PakWeather(0, 0, 0, 0) : new PakWeather(
                (int)(save.Weather.Intensity * 1000),
                (int)(save.Weather.Fog * 1000),
                (int)(save.Weather.Storm * 1000),
                Array.IndexOf(Falls, save.Weather.Precipitation) is >= 0 and var fall ? fall : 0),
            Chart = PakChart.Of(save.Memories.Select(m => Memory(m, problems)).OfType<CheckpointMemory>().ToList()),
        };
    }

    /// <summary>A save with no place is written where a new game arrives.</summary>
    private SavePlace NewGamePlace(ICollection<string> problems)
    {
        // The plugins must supply a new game record, or there is no place to write.
        var start = _plugins.TrySingleton<NewGameRecord>()
            ?? throw new InvalidDataException(
                "The save has no place, and the plugins no new game record to take one from.");
        // Get rather than TryGet: the new game record's map set is expected to exist.
        var chunk = _plugins.Get<MapSetRecord>(start.Chunk.MapSet)
            .Chunk(start.Chunk.Row, start.Chunk.Column)
            ?? throw new InvalidDataException($"{start.Chunk.MapSet} has no chunk {start.Chunk.Row},{start.Chunk.Column}, where a new game arrives.");
        problems.Add($"The save has no place, so it's written where a new game arrives, {chunk.Name}: loading it skips the opening cinematic, and trek there plays the opening's script.");
        // The record's 2D position becomes X and Z, with its height as Y; the heading is (0,1).
        return new SavePlace(start.Chunk.MapSet, chunk.Name,
            new System.Numerics.Vector3(start.Position.X, start.Height, start.Position.Y),
            new System.Numerics.Vector2(0, 1));
    }

    /// <summary>An id's number: the part before the first slash, hex when it starts with "0x".</summary>
    private static int Number(RecordId id)
    {
        // "0x1A/foo" gives 26 and "575/x" gives 575; a head that isn't a number makes int.Parse
        // throw FormatException.
        string head = id.Key.Split('/')[0];
        return head.StartsWith("0x", StringComparison.Ordinal)
            ? int.Parse(head.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : int.Parse(head, CultureInfo.InvariantCulture);
    }

    /// <summary>The items that are key items, each with its flag number.</summary>
    private IEnumerable<(RecordId Id, int Number)> KeyItems() =>
        _plugins.All<ItemRecord>("item").Where(i => i.KeyItem != null)
            .Select(i => (i.Id, Number(i.KeyItem!.Held)));

    /// <summary>The school's spells, in slot order.</summary>
    private IReadOnlyList<RecordId> Group(MagicSchool school) =>
        _spellGroups.GetValueOrDefault(school) ?? (IReadOnlyList<RecordId>)[];

    /// <summary>The school whose slots the note keeps as the character's schooled spells.</summary>
    private MagicSchool BlockSchool(int entity) => SchoolOf(entity) switch
    {
        MagicSchool.Elemental => MagicSchool.Star,
        var school => school,
    };

    /// <summary>
    /// Weapons and armor have their own record types; any other type is looked up as an item. A
    /// missing record gives null.
    /// </summary>
    private GearBonuses? Bonuses(RecordId item) => item.Type switch
    {
        "weapon" => _plugins.TryGet<WeaponRecord>(item)?.Bonuses,
        "armor" => _plugins.TryGet<ArmorRecord>(item)?.Bonuses,
        _ => _plugins.TryGet<ItemRecord>(item)?.Bonuses,
    };

    /// <summary>
    /// Turns a save's item into the Pak's packed form: the number, charges and one stat mod.
    /// </summary>
    private PakItem Item(SaveItem item)
    {
        GearBonuses? gear = Bonuses(item.Item);
        // The save's own charges win over the spell's default; either is clamped to 0–31, so 40 is
        // written as 31.
        int charges = item.Charges ?? gear?.Spell?.Charges ?? 0;
        StatBonus? mod = gear?.Stat;
        // A Stamina mod stores the item's battery when it has one, or the mod's amount; other
        // stats keep their amount.
        int stat = mod == null ? 0 :
            PakItem.MakeStatMod(Number(mod.Stat), mod.Stat == StaminaStat ? item.Battery ?? mod.Amount : mod.Amount);
        return new PakItem(Number(item.Item), Math.Clamp(charges, 0, 31), stat);
    }

    /// <summary>The save's item for a Pak item; a Stamina mod's amount is its battery.</summary>
    private SaveItem Worn(PakItem item)
    {
        // The Pak item's id is cut to 16 bits to look up its item record id.
        var entry = DbRecordIds.Item((ushort)item.Id);
        GearBonuses? gear = Bonuses(entry);
        return new(entry)
        {
            Battery = item.Stat is (StaminaStatNumber, var amount) ? (int?)amount
                : gear?.Stat is { Stat: var s, Amount: var a } && s == StaminaStat ? a : null,
            Charges = gear?.Spell == null ? null : item.Charges,
        };
    }

    /// <summary>
    /// A stack shares its item's battery and charges, as worked out by Worn.
    /// </summary>
    private SaveStack Stack(PakItem item, int quantity)
    {
        SaveItem worn = Worn(item);
        return new(worn.Item, quantity) { Battery = worn.Battery, Charges = worn.Charges };
    }

    /// <summary>
    /// Builds a note sheet; party sheets carry empty effect and potion slots, kept sheets none.
    /// </summary>
    private PakSheet Sheet(SaveCharacter c, bool party, ICollection<string> problems)
    {
        int entity = Number(c.Entity);
        var gear = c.Gear.Select(Item).Cast<PakItem?>().ToList();
        // More than 12 gear items is reported; fewer are padded with null to the note's 12 slots.
        if (gear.Count > 12)
            problems.Add($"{c.Entity} wears {gear.Count} gear; the save keeps 12.");
        while (gear.Count < 12) gear.Add(null);

        // Skill, weapon skill and shield levels laid out by slot, null for an unlearned slot.
        var levels = SkillSlots.ToArray(c.Skills, c.WeaponSkills, c.ShieldSkill);
        MagicSchool school = BlockSchool(entity);
        // The note keeps only the unschooled spells and those of the character's school.
        var kept = new HashSet<RecordId>(Group(MagicSchool.None).Concat(Group(school)));
        // Alaron's three extra schools are kept on top of his own.
        if (entity == Alaron) kept.UnionWith(new[] { MagicSchool.Necromancy, MagicSchool.Star, MagicSchool.Naming }.SelectMany(Group));
        foreach (var spell in c.Spells.Where(s => !kept.Contains(s.Spell)))
            problems.Add($"{c.Entity}'s {spell.Spell} isn't saved: the original keeps only the spells of the character's school and unschooled ones.");
        // Only party sheets report potions, since kept sheets have no potion slots.
        if (party && c.Potions.Count > 0)
            problems.Add($"{c.Entity}'s potions aren't saved, as the original never saves any.");

        foreach (var (stats, which) in new[] { (c.Trained, "trained"), ((SaveStats?)c.Current, "current") })
        {
            // Trained and current are checked in turn; the ! assumes both are present.
            int[] values = stats!.ToArray();
            // A stat too wide for its bits is reported with its low bits: 300 in 8 bits gives 300
            // & 255 = 44.
            foreach (var (index, bits) in PakSheet.StatOrder.Where(s => values[s.Index] >> s.Bits != 0))
                problems.Add($"{c.Entity}'s {which} {StatNames[index]} of {values[index]} is saved as {values[index] & ((1 << bits) - 1)}, in the original's {bits} bits.");
        }

        // A missing skill level is written as 15, which Character reads back as unlearned.
        // Unschooled spells take 10 slots and schooled spells 13.
        return new PakSheet(
            entity,
            c.TotalExp,
            c.SpendableExp,
            c.Trained!.ToArray(),
            c.Current!.ToArray(),
            PakSheet.SavedSkills.Select(s => levels[s] ?? 15).ToList(),
            c.Armor is { } a ? Item(a) : null,
            c.Shield is { } s2 ? Item(s2) : null,
            c.Weapon is { } w ? Item(w) : null,
            gear,
            Levels(c, MagicSchool.None, 10),
            Levels(c, school, 13),
            // Party members have empty effect and potion slots; kept characters none.
            party ? new PakEffect?[15] : [],
            party ? new PakPotion?[7] : []);
    }

    /// <summary>
    /// Slot for slot, the level of the spell each of the school's slots holds,
    /// or 0 where the character doesn't know it.
    /// </summary>
    private int[] Levels(SaveCharacter c, MagicSchool school, int slots)
    {
        // Slots past the group's spells stay 0; spells past the slot count are ignored.
        var group = Group(school);
        int[] levels = new int[slots];
        for (int i = 0; i < Math.Min(group.Count, slots); i++)
            levels[i] = c.Spells.FirstOrDefault(s => s.Spell == group[i])?.Level ?? 0;
        return levels;
    }

    private SaveCharacter Character(PakSheet sheet, PakSave? alaron, ICollection<string> problems)
    {
        // A skill the note doesn't keep, or one left at 15, is unlearned.
        var slots = Enumerable.Range(0, 24).Select(slot =>
        {
            // The slot's position in SavedSkills is where its level sits in the sheet.
            int unit = Array.IndexOf(PakSheet.SavedSkills.ToArray(), slot);
            return unit >= 0 && sheet.Skills[unit] != 15 ? (int?)sheet.Skills[unit] : null;
        }).ToList();
        // The 24 levels are split back into skills, weapon skills and shield skill as SkillSlots
        // defines them.
        var (skills, weapons, shield) = SkillSlots.Split(slots);

        var spells = new List<KnownSpell>();
        void Add(MagicSchool school, IReadOnlyList<int> levels)
        {
            var group = Group(school);
            for (int i = 0; i < levels.Count; i++)
            {
                // Level 0 means the spell isn't known.
                if (levels[i] == 0) continue;
                if (i < group.Count) spells.Add(new(group[i], levels[i]));
                else problems.Add($"0x{sheet.Entity:X4} knows a spell at slot {i} of the {school} spells, which has none.");
            }
        }
        Add(MagicSchool.None, sheet.Unschooled);
        Add(BlockSchool(sheet.Entity), sheet.Schooled);
        // The first member also gets Alaron's spells, the three schools' end to end.
        if (alaron != null)
        {
            // Each school's levels start where the last ended: with 4 Necromancy and 6 Star
            // spells, Star reads AlaronSpells[4..10) and Naming starts at 10.
            int offset = 0;
            foreach (var school in new[] { MagicSchool.Necromancy, MagicSchool.Star, MagicSchool.Naming })
            {
                int count = Group(school).Count;
                Add(school, [.. alaron.AlaronSpells.Skip(offset).Take(count)]);
                offset += count;
            }
        }

        // Effects and potions on a sheet are reported and then dropped.
        if (sheet.Effects.Any(e => e != null) || sheet.Potions.Any(p => p != null))
            problems.Add($"0x{sheet.Entity:X4}'s spell effects and potions aren't read.");
        var entity = RecordId.Hex("entity", sheet.Entity);
        var name = _plugins.TryGet<EntityRecord>(entity)?.Name;
        // The name is kept only for the first member, and only when it differs from the entity
        // record's name.
        return new SaveCharacter(entity)
        {
            Name = alaron != null && alaron.AlaronName != name ? alaron.AlaronName : null,
            TotalExp = sheet.TotalExp,
            SpendableExp = sheet.SpendableExp,
            Trained = SaveStats.From(sheet.Trained),
            Current = SaveStats.From(sheet.Current),
            Skills = skills,
            WeaponSkills = weapons,
            ShieldSkill = shield,
            Weapon = sheet.Weapon is { } w ? Worn(w) : null,
            Armor = sheet.Armor is { } a ? Worn(a) : null,
            Shield = sheet.Shield is { } s ? Worn(s) : null,
            Gear = sheet.Gear.OfType<PakItem>().Select(Worn).ToList(),
            Spells = spells,
        };
    }

    /// <summary>
    /// Map sets without a minimap record are skipped; their sections then take no bit positions in
    /// either direction.
    /// </summary>
    private IEnumerable<MinimapRecord> Minimaps() =>
        MinimapImporter.MapSets.Select(m => _plugins.TryGet<MinimapRecord>(RecordId.Decimal("minimap", m))).OfType<MinimapRecord>();

    /// <summary>The seen sections of every minimap, from one run of the Pak's bits each.</summary>
    private List<SaveMinimap> SavedMinimaps(IReadOnlySet<int> bits)
    {
        // Each minimap's sections take the next run of bits, starting where the previous minimap's
        // ended.
        var saved = new List<SaveMinimap>();
        int position = 0;
        foreach (var minimap in Minimaps())
        {
            var seen = Enumerable.Range(0, minimap.Sections.Count)
                .Where(i => bits.Contains(position + i)).ToList();
            // Only a minimap whose seen sections differ from its record's is saved.
            if (!seen.SequenceEqual(Enumerable.Range(0, minimap.Sections.Count).Where(i => minimap.Sections[i].Seen)))
                saved.Add(new(minimap.Id, seen));
            // Advances by the section count whether or not the minimap was saved, so later runs
            // stay aligned.
            position += minimap.Sections.Count;
        }
        // Sorted by the id's text, ordinal, so the output order doesn't depend on the minimap
        // walk.
        return saved.OrderBy(m => m.Minimap.ToString(), StringComparer.Ordinal).ToList();
    }

    /// <summary>The bits each seen section sets, and the save's kept as they are.</summary>
    private HashSet<int> MinimapBits(IReadOnlyList<SaveMinimap> saved, ICollection<string> problems)
    {
        var bits = new HashSet<int>();
        int position = 0;
        var rest = saved.ToDictionary(m => m.Minimap, m => m.Seen);
        foreach (var minimap in Minimaps())
        {
            // A minimap the save lists uses its saved sections; any other minimap uses its
            // record's seen sections.
            var seen = rest.Remove(minimap.Id, out var sections) ? sections
                : Enumerable.Range(0, minimap.Sections.Count).Where(i => minimap.Sections[i].Seen).ToList();
            // Saved section indices past the minimap's section count are dropped, so they can't
            // spill into the next minimap's bits.
            bits.UnionWith(seen.Where(i => i < minimap.Sections.Count).Select(i => position + i));
            position += minimap.Sections.Count;
        }
        // Whatever wasn't taken in the walk names no minimap here.
        foreach (var id in rest.Keys)
            problems.Add($"{id} isn't one of the original's minimaps.");
        return bits;
    }

    /// <summary>A kind the original has no word for is noted, not saved.</summary>
    private CheckpointMemory? Memory(SaveMemory memory, ICollection<string> problems)
    {
        // A memory is saved only where its map is placed by some map set, which gives the set
        // number and chunk.
        var map = MapRecord.MapOf(memory.MapObject);
        var place = MapPlacements.For(_plugins).First(map);
        if (place == null)
        {
            problems.Add($"{memory.MapObject} is in a map no map set places, so its memory isn't saved.");
            return null;
        }
        // The map object's index is the last part of its id.
        string[] key = memory.MapObject.Key.Split('/');
        // Throws FormatException when the last part of the id isn't a decimal number.
        int mapObject = int.Parse(key[^1], CultureInfo.InvariantCulture);

        // Each kind maps to a number and a 32-bit value. RandomLine stores Value / 100 as float
        // bits, so 250 is stored as 2.5f; a skill check's number is offset by its skill.
        var remembered = memory.Kind switch
        {
            "RandomLine" => ((int, uint)?)(9, (uint)BitConverter.SingleToInt32Bits(memory.Value / 100f)),
            "SkillCheck" => (FirstSkillCheck + (memory.Skill ?? 0), (uint)memory.Value),
            "Opened" => (1, (uint)memory.Value),
            "Beaten" => (5, (uint)memory.Value),
            "PutOut" => (0, (uint)memory.Value),
            _ => null,
        };
        // An unknown kind is reported and dropped, so the caller's OfType removes the null.
        if (remembered == null)
        {
            problems.Add($"{memory.MapObject} remembers {memory.Kind}, which the original doesn't.");
            return null;
        }
        // The place's map set number, chunk row and column locate the memory along with the
        // object's index.
        return new CheckpointMemory(mapObject, memory.Lifetime,
            Number(place.Set.Id), place.Chunk.Row, place.Chunk.Column, remembered.Value.Item1, remembered.Value.Item2);
    }
}
