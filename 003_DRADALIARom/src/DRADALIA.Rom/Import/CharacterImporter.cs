using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

/// <summary>Turns the characters, spells, stats, skills, and progression the ROM's database holds
/// into their definitions.</summary>
internal static partial class CharacterImporter
{
    /// <summary>Where Alaron stands in the entity table.</summary>
    internal const int AlaronDbPosition = 153;
    /// <summary>The flag saying Alaron's true name is known. Kept on him alone.</summary>
    internal const int AlaronTrueNameFlag = 590;
    /// <summary>Where Oriana stands in the entity table; she is the progression's trainer.</summary>
    internal const int OrianaDbPosition = 144;
    /// <summary>The gold a fresh party is dealt.</summary>
    internal const int FirstLevelGold = 200;
    /// <summary>The gold the game adds for each level a character has.</summary>
    internal const int GoldPerLevel = 40;
    /// <summary>What the trainers charge, as a share of what the next level is worth.</summary>
    internal const float TrainerExp = 0.8f;
    /// <summary>The cap on a spell's level.</summary>
    internal const int SpellMaxLevel = 10;
    /// <summary>The first game flag that says a hero has learned a spell.</summary>
    internal const int FirstSpellFlag = 3611;
    /// <summary>The multiplier on the experience a battle is worth, on top of what its monsters carry.</summary>
    internal const float ExpAward = 1.5f;
    /// <summary>The levels every skill starts part-learned at, before anyone has taught anything.</summary>
    internal const int SkillBaseCap = 10;
    /// <summary>The cap on a skill the <i>player</i> has taught.</summary>
    internal const int SkillCap = 15;
    /// <summary>The price of training the shield, a shared skill trained alone.</summary>
    internal const int ShieldTrainingCost = 500;
    /// <summary>The shield, named anywhere a skill is by name.</summary>
    internal const string ShieldName = "Shield";

    /// <summary>The common bank's name for each skill, in skill order.</summary>
    internal const int SkillNameLine = 271;
    /// <summary>The name for each weapon skill, in weapon skill order.</summary>
    internal const int WeaponNameLine = 283;
    /// <summary>The name for each stat, in stat order.</summary>
    internal const int StatNameLine = 303;
    /// <summary>The shield's description, in the skills bank.</summary>
    private const int ShieldDescriptionLine = 17;
    /// <summary>The ROM's word for a skill its race can't learn.</summary>
    private const byte CantLearn = 255;
    /// <summary>One protection point, as the amount a resistance is stored in.</summary>
    private const float ResistanceStep = 0.25f;
    /// <summary>What one point of an experience modifier is worth, in experience.</summary>
    private const int ExpPerRewardPoint = 50;
    /// <summary>What one point of a spell's reagent count is worth, in gold.</summary>
    private const int SpellCostPerPoint = 50;
    /// <summary>The radius a dialog entity's body is given.</summary>
    public const float DialogEntityRadius = 0.55f;

    /// <summary>What <see cref="Fallback"/> carries for an entity with no body of its own.</summary>
    private const float EntityRadius = 0.75f;

    /// <summary>The actor to give an entity no actor was worked out for: a bat.</summary>
    private const int BatActor = 11594;

    /// <summary>The entity categories whose database entries are characters.</summary>
    private static readonly HashSet<byte> _characters = [.. Enum.GetValues<EntityCategory>().Select(c => (byte)c)];

    /// <summary>Every entity there is to know.</summary>
    /// <remarks>
    /// Each carries its own body and its own portrait from the entity models. Deduplicated on id
    /// alone, and ordered by id.
    /// </remarks>
    public static List<EntityRecord> BuildEntities(GameDb db, EntityModels models)
    {
        // Both maps throw on an entity listed twice in the models.
        Dictionary<ItemId, RecordId> portraits =
            models.Entities.ToDictionary(m => m.Entity, m => RecordId.Hex("image", m.Portrait));
        Dictionary<ItemId, EntityBody> bodies = models.Entities.ToDictionary(m => m.Entity,
            m => new EntityBody(RecordId.Hex("actor", m.Actor), m.Radius, m.Scale, m.Height, m.Strike));
        // Alaron's id is taken by table position.
        ItemId alaron = db.Entities[AlaronDbPosition].Id;
        // Only entities in a defined category are kept. DistinctBy keeps the first record for a
        // repeated id.
        return db.Entities
            .Where(e => _characters.Contains(e.Category))
            .Select(e => Entity(e, portraits.TryGetValue(e.Id, out RecordId portrait) ? portrait : (RecordId?)null, e.Id == alaron)
                with { Body = bodies.GetValueOrDefault(e.Id, Fallback(EntityRadius)) })
            .DistinctBy(e => e.Id)
            .OrderBy(e => e.Id.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Writes the dialog cast, the entities, the spells, the stats, the skills, the weapon
    /// skills, and the progression.</summary>
    public static void Import(ImportContext ctx)
    {
        GameDb db = ctx.Db;
        ctx.Report("Names");
        foreach ((string file, List<DbRecord> records) in BuildNames(db, ctx.Models))
            ctx.WriteRecords(file, records);
        ctx.Report("Characters");
        // Sole weapons, then party flags, then body sounds, each applied over the previous step's
        // output.
        ctx.WriteRecords("entities.json", BodySoundImporter.WithSounds(db, ctx.BodySounds,
            WithMembers(ItemImporter.WithSoleWeapons(db, BuildEntities(db, ctx.Models)), ctx.Engine)));
        // Effects, then visuals, then the cast sound.
        ctx.WriteRecords("spells.json", BodySoundImporter.WithSounds(db, ctx.BodySounds,
            MagicImporter.WithVisuals(MagicImporter.WithEffects(BuildSpells(db, ctx.Items, ctx.Menus), ctx.Engine),
                ctx.SpellVisuals, ctx.Archive)));
        ctx.WriteRecords("stats.json", BuildStats(db, ctx.Characters));
        ctx.WriteRecords("skills.json", ItemImporter.WithIcons(ctx.Items, BuildSkills(db, ctx.Characters)));
        ctx.WriteRecords("weaponskills.json", BuildWeaponSkills(db, ctx.Characters));
        // The progression is written as a one-record list.
        ctx.WriteRecords("progression.json", new[] { BuildProgression(db, ctx.Characters) });
    }

    /// <summary>Describes the dialog entities, each with its portrait and body.</summary>
    internal static List<(string, List<DbRecord>)> BuildNames(GameDb db, EntityModels models)
    {
        // ToDictionary throws on a repeated entity.
        Dictionary<ItemId, RecordId> portraits = models.DialogEntities.ToDictionary(
            m => m.Entity, m => RecordId.Hex("image", m.Portrait));
        // Only entries with a sprite group or of entity type get a body of their own. Each must
        // have a record id, or Value throws.
        Dictionary<RecordId, EntityBody> bodies = models.DialogEntities
            .Where(m => m.SpriteGroup > 0 || m.Entity.Type == DbType.Entity)
            .ToDictionary(m => DbRecordIds.For(m.Entity).Value,
            m => new EntityBody(RecordId.Hex("actor", m.Actor), DialogEntityRadius, m.Scale, m.Height));
        // An entity with no body of its own still stands somewhere.
        EntityBody fallback = Fallback(DialogEntityRadius);
        // NamedRecords drops items with no record id and keeps one record per id.
        return [("dialogentities.json",
            NamedRecords(db.DialogEntities.Select(e => (e.Id, e.Name)), portraits)
                .Select(r => r with { Body = bodies.GetValueOrDefault(r.Id, fallback) }).ToList())];
    }

    /// <summary>Gives each party member its joined, left, and died flags, and whether the cast keeps it.</summary>
    public static List<EntityRecord> WithMembers(List<EntityRecord> entities, EngineTables tables)
    {
        // Kept members are found by position through the engine's entity list.
        HashSet<ItemId> kept = KeptMemberPositions.Select(p => tables.EntityList[p]).ToHashSet();
        // A Left of 0 gives no left flag. A member listed twice in the party table throws.
        Dictionary<RecordId, MemberFlags> members = tables.Party.ToDictionary(
            p => DbRecordIds.For(p.Member).Value, p => new MemberFlags(
                DbRecordIds.Flag(p.Joined),
                p.Left == 0 ? null : DbRecordIds.Flag(p.Left),
                DbRecordIds.Flag(p.Died), kept.Contains(p.Member)));
        return entities.Select(e => members.TryGetValue(e.Id, out MemberFlags flags) ? e with { Member = flags } : e).ToList();
    }

    /// <summary>The body an entity with no body of its own is given: a bat, over a
    /// radius of <paramref name="radius"/>.</summary>
    public static EntityBody Fallback(float radius) => new(RecordId.Hex("actor", BatActor), radius, Scale: 1f, Height: 0f);

    /// <summary>What only the ROM knows of an entity, over its name and portrait from the db.</summary>
    private static EntityRecord Entity(RomEntityRecord e, RecordId? portrait, bool alaron)
    {
        (SkillLevels skills, WeaponSkillLevels weaponSkills, int? shieldSkill) =
            SkillSlots.Split([.. e.Skills.Concat(e.WeaponSkills).Append(e.ShieldSkill).Select(Skill)]);
        // Skills, weapon skills and the shield skill are joined in that order before being split
        // into their slots. Spell levels are read by the same position as the spells. The entity
        // must have exactly three weapon slots. A stored resistance of 8 is 2 points, and an
        // experience reward of 3 is worth 150.
        return new(
            DbRecordIds.For(e.Id).Value, e.Name, portrait,
            Enum.IsDefined((EntityCategory)e.Category)
                ? (EntityCategory)e.Category
                : throw new InvalidDataException($"Entity {e.Id} is in category {e.Category}."),
            e.Aspect, e.School,
            TrueName: e.HasTrueName != 0,
            Heavy: e.IsHeavy != 0,
            Level: e.Level,
            Attributes: new Attributes(e.Stats[0], e.Stats[1], e.Stats[2], e.Stats[3], e.Stats[4], e.Stats[5]),
            Skills: skills,
            WeaponSkills: weaponSkills,
            ShieldSkill: shieldSkill,
            // Each known spell at the level written beside it in the entity's record.
            Spells: [.. e.Spells.Select((id, i) => (Id: id, Level: e.SpellLevels[i]))
                .Where(s => !s.Id.IsNone)
                .Select(s => new KnownSpell(Record(s.Id, DbType.Spell, e.Id), s.Level))],
            Weapons: e.Weapons.Count == 3
                ? e.Weapons.Select(i => i.IsNone ? (RecordId?)null : Record(i, DbType.Weapon, e.Id)).ToList()
                : throw new InvalidDataException($"Entity {e.Id} has {e.Weapons.Count} weapon slots."),
            Armor: e.Armor.IsNone ? null : Record(e.Armor, DbType.Armor, e.Id),
            Shield: e.Shield.IsNone ? null : Record(e.Shield, DbType.Shield, e.Id),
            Protection: e.BaseProtection,
            Damage: e.Unk4E,
            Morale: e.Morale,
            Resistances: [.. e.Resistances.Where(r => r.Element != Element.None)
                .Select(r => new Resistance(r.Element, r.Amount * ResistanceStep))],
            Experience: e.ExpReward * ExpPerRewardPoint,
            LootCategory: e.LootCategory,
            Perception: e.Unk55,
            Unk21: e.Unk56,
            TrueNameFlag: alaron ? DbRecordIds.Flag(AlaronTrueNameFlag) : null);
    }

    /// <summary>An entity's learned skill, where the db puts one, as it is; none where its race can't
    /// learn it.</summary>
    private static int? Skill(byte level) => level == CantLearn ? null : level;

    /// <summary>Records a reference to another database item, refusing what the database has
    /// turned out not to contain.</summary>
    private static RecordId Record(ItemId id, DbType type, ItemId owner)
        => id.Type == type && DbRecordIds.For(id) is { } record
            ? record
            : throw new InvalidDataException($"Entity {owner} names {id}, which isn't a {type}.");

    /// <summary>Describes all the spells the rulebooks teach.</summary>
    /// <remarks>
    /// <paramref name="items"/> and <paramref name="menu"/> are for what only items and the menu have:
    /// the spell's inventory symbol, and its description.
    /// </remarks>
    public static List<SpellRecord> BuildSpells(GameDb db, ItemTables? items = null, MenuTables? menu = null)
        => db.Spells.Select((s, position) => (Record: s, Position: position))
            .Where(s => s.Record.Id.Type == DbType.Spell)
            .Select(s => Spell(db, s.Record, s.Position, items, menu))
            .DistinctBy(s => s.Id)
            .OrderBy(s => s.Id.Key, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Position is the spell's place in the whole database table, counted before non-spell entries
    /// are filtered out. The symbol needs both items and menu; the description needs only menu. An
    /// experience modifier of 2 is worth 100.
    /// </summary>
    private static SpellRecord Spell(GameDb db, RomSpellRecord s, int position,
        ItemTables? items, MenuTables? menu)
        => new(DbRecordIds.For(s.Id).Value, s.Name, s.School, s.Damage, s.StaminaCost, s.TargetCount,
            s.TargetType, s.WizardRequired,
            Enum.IsDefined((SpellSpecial)s.Special)
                ? (SpellSpecial)s.Special
                : throw new InvalidDataException($"Spell {s.Id} has special {s.Special}."),
            s.Range, s.Reagent, s.ExpModifier * ExpPerRewardPoint, s.Unk1E,
            items != null && menu != null
                && menu.SpellSymbols.TryGetValue(s.Id, out int symbol)
                ? RecordId.Hex("image", items.SpellSymbolIcons[symbol]) : null,
            menu == null ? null : ItemImporter.Description(db, RomStringTable.Spells,
                menu.SpellDescriptions, s.Id), position, null);

    /// <summary>Describes the character stats.</summary>
    /// <remarks>The names are in the common bank, the descriptions in the stats bank.</remarks>
    public static List<StatRecord> BuildStats(GameDb db, CharacterTables tables)
    {
        // Seven stats, named from StatNameLine on. Index 6, named level here, has no description
        // or training cost.
        IReadOnlyList<string> common = db.Strings[RomStringTable.Common];
        IReadOnlyList<string> descriptions = db.Strings[RomStringTable.Stats];
        const int level = 6;
        return Enumerable.Range(0, 7).Select(n => new StatRecord(
            RecordId.Decimal("stat", n),
            DialogueText.Unescape(common[StatNameLine + n]),
            n == level ? null : DialogueText.Unescape(descriptions[n]),
            tables.BaseStatCaps[n],
            tables.ModdedStatCaps[n],
            n == level ? null : tables.StatTrainingCosts[n])).ToList();
    }

    /// <summary>The skills, with their training costs and caps.</summary>
    public static List<SkillRecord> BuildSkills(GameDb db, CharacterTables tables)
    {
        IReadOnlyList<string> common = db.Strings[RomStringTable.Common];
        IReadOnlyList<string> descriptions = db.Strings[RomStringTable.Skills];
        return Enumerable.Range(0, 12).Select(n => new SkillRecord(
            RecordId.Decimal("skill", n),
            DialogueText.Unescape(common[SkillNameLine + n]),
            DialogueText.Unescape(descriptions[n]),
            tables.SkillTrainingCosts[n], SkillBaseCap, SkillCap)).ToList();
    }

    /// <summary>The weapon skills the trainer teaches, with their training costs and caps,
    /// plus the shield.</summary>
    public static List<SkillRecord> BuildWeaponSkills(GameDb db, CharacterTables tables)
    {
        IReadOnlyList<string> common = db.Strings[RomStringTable.Common];
        IReadOnlyList<string> descriptions = db.Strings[RomStringTable.Skills];
        // Eleven weapon skills, named from WeaponNameLine on. Only those listed in
        // WeaponDescriptionLines get a description.
        List<SkillRecord> skills = [.. Enumerable.Range(0, 11).Select(n => new SkillRecord(
            RecordId.Decimal("weaponskill", n),
            DialogueText.Unescape(common[WeaponNameLine + n]),
            // A weapon nobody described gives no description.
            WeaponDescriptionLines.TryGetValue(n, out int line) ? DialogueText.Unescape(descriptions[line]) : null,
            tables.WeaponTrainingCosts[n], SkillBaseCap, SkillCap))];
        // The shield follows as weapon skill 11, with a fixed price and a name not read from the
        // ROM.
        skills.Add(new SkillRecord(RecordId.Decimal("weaponskill", 11), ShieldName,
            DialogueText.Unescape(descriptions[ShieldDescriptionLine]),
            ShieldTrainingCost, SkillBaseCap, SkillCap));
        return skills;
    }

    /// <summary>The tables of the progression: the level experience table, the battle award, and
    /// the trainer's prices.</summary>
    public static ProgressionRecord BuildProgression(GameDb db, CharacterTables tables)
        => new(RecordId.Decimal("progression", 0), tables.LevelExperience, ExpAward,
            new TrainingPrices(FirstLevelGold, GoldPerLevel, TrainerExp,
                [DbRecordIds.For(db.Entities[OrianaDbPosition].Id).Value],
                SpellMaxLevel, DbRecordIds.Flag(FirstSpellFlag)));

    /// <summary>A description line in the skills bank, per weapon skill.</summary>
    private static readonly Dictionary<int, int> WeaponDescriptionLines = new()
    {
        [3] = 12,
        [4] = 13,
        [5] = 14,
        [8] = 15,
        [9] = 16,
    };

    /// <summary>The entity list positions of the party members the cast keeps.</summary>
    internal static readonly int[] KeptMemberPositions = [152, 154, 156, 160, 161];

    /// <summary>Names each database item that has a record id, with its portrait where one is given,
    /// once per id and in id order.</summary>
    internal static List<DbRecord> NamedRecords(IEnumerable<(ItemId Id, string Name)> records,
        IReadOnlyDictionary<ItemId, RecordId>? portraits = null)
        => records
            .Select(r => (Id: DbRecordIds.For(r.Id), r.Name,
                Portrait: portraits != null && portraits.TryGetValue(r.Id, out RecordId portrait)
                    ? portrait : (RecordId?)null))
            .Where(r => r.Id != null)
            .Select(r => new DbRecord(r.Id.Value, r.Name, r.Portrait))
            .DistinctBy(r => r.Id)
            .OrderBy(r => r.Id.Key, StringComparer.Ordinal)
            .ToList();
}
