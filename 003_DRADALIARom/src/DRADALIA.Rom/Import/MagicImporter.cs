/*
 * Builds the magic data for import. Import writes magic.json as one MagicRecord, which joins fixed
 * casting rules, factors read from the ROM and two actor ids checked against the Borg archive.
 * WithVisuals and WithEffects each take the spell list and return a new list of copies made with
 * `with`. WithVisuals looks up visuals by each spell's Position. WithEffects fills effects from a
 * hand-written fact table keyed by spell id, and checks that the facts and the ROM's spells match
 * one to one. Potions are handled by index 0 to 16: WithPotionVisuals sets their visuals, and
 * PotionUse and Potion give their use and effects. Any failed lookup or check throws
 * InvalidDataException, so no partial result is returned.
 */
namespace DRADALIA.Rom.Import;

using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;

/// <summary>
/// Magic: the casting rules, the spells' effects and visuals, and the potions'
/// effects and visuals.
/// </summary>
internal static class MagicImporter
{
    /// <summary>
    /// Index of the stealth potion. It is the only item in KeptAfterBattle, the only potion
    /// PotionUse limits to DrinkInTrek, and the top of the 0 to 16 range that WithPotionVisuals
    /// maps.
    /// </summary>
    private const int StealthPotion = 16;
    /// <summary>
    /// Stat numbers that Stat turns into decimal "stat" ids. Boost, StatEffect and the Wraith Touch
    /// drain list use them.
    /// </summary>
    private const int Intelligence = 0;
    private const int Willpower = 1;
    private const int Dexterity = 2;
    private const int Endurance = 3;
    private const int Strength = 4;
    private const int Stamina = 5;
    /// <summary>
    /// Skill numbers that Skill turns into decimal "skill" ids, for the Stealth spell and the skill
    /// potions.
    /// </summary>
    private const int Diplomat = 1;
    private const int Loremaster = 3;
    private const int Stealth = 7;
    /// <summary>
    /// WithEffects throws unless every spell marked as an area has this Position.
    /// </summary>
    private const int AreaKind = 8;
    /// <summary>
    /// Bit 16 of Unk1E sets Placed. The aspect is read separately from the low two bits, so the two
    /// fields do not overlap.
    /// </summary>
    private const int PlacedBit = 16;
    // A failed cast's figures, two rounds in battle or 600 ticks out of it, give a round's ticks.
    private const int FailRealSeconds = 600;
    /// <summary>
    /// With FailRealSeconds this gives BuildMagic its RoundTicks: 600 / 2 = 300.
    /// </summary>
    private const int FailTurns = 2;
    /// <summary>
    /// Passed unchanged into the magic record's MostDisabled.
    /// </summary>
    private const int MostDisabled = 2;

    /// <summary>
    /// Shared duration for most lasting spells: a per-level part of 1800 with no flat part, not
    /// tied to battle.
    /// </summary>
    private static readonly EffectDuration Lasting = new(PerLevel: 1800, Flat: 0, Battle: false);

    /// <summary>
    /// Flat duration with no per-level part. Only the timed potions use it: 9, 10, 13, 14, 15 and
    /// the stealth potion.
    /// </summary>
    private static readonly EffectDuration PotionLasts = new(PerLevel: 0, Flat: 648000, Battle: false);

    /// <summary>
    /// Only Wraith Touch uses this; its drain lasts until battle ends rather than for a set time.
    /// </summary>
    private static readonly EffectDuration UntilBattleEnds = new(PerLevel: 0, Flat: 0, Battle: true);

    /// <summary>
    /// Both visual ids are resolved before the list is written. An out-of-range Borg index, or one
    /// that is not an Actor, throws, and magic.json is not written.
    /// </summary>
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Magic");

        SpellVisualTables visuals = ctx.SpellVisuals;
        ctx.WriteRecords<List<MagicRecord>>("magic.json",
        [
            BuildMagic(CastingFactors.Read(ctx.Rom)) with
            {
                Refused = Visual(ctx.Archive, visuals.Refused, BorgType.Actor, "actor", "The refused cast's actor"),
                Resisted = Visual(ctx.Archive, visuals.Resisted, BorgType.Actor, "actor", "The resisted cast's actor"),
            },
        ]);
    }

    /// <summary>
    /// Mixes fixed figures in CastChance and ResistRoll with the ROM's factors. RoundTicks works
    /// out to 300. The record id is always "magic" 0, so the file holds a single record.
    /// </summary>
    internal static MagicRecord BuildMagic(CastingFactors factors) => new(
        RecordId.Decimal("magic", 0),
        Chance: new CastChance(4, 6, 1, 5, factors.ByPartOfDay, factors.ByMoon),
        Resist: new ResistRoll(3, 1, 1, factors.SameAspect, factors.OtherAspect),
        RoundTicks: FailRealSeconds / FailTurns,
        MostDisabled: MostDisabled,
        Improvement: factors.Improvement,
        MaxLevel: CharacterImporter.SpellMaxLevel,
        KeptAfterBattle:
        [
            DbRecordIds.Required(ItemId.Of(DbType.Potion, StealthPotion), null),
        ]);

    /// <summary>Resolves a spell's actor, which the bundle keeps and the ROM counts.</summary>
    private static RecordId Visual(BorgArchive archive, int borg, BorgType type, string recordType, string what)
    {
        // The bounds are checked before Listings is indexed, so a negative or too-large index
        // throws this message instead of an index error. For example, index 26 is shown as Borg
        // 0x1A.
        if (borg < 0 || borg >= archive.Count || archive.Listings[borg].Type != type)
        {
            throw new InvalidDataException($"{what}, Borg 0x{borg:X}, isn't a {type}.");
        }

        // The record id is the same Borg index, written in hex under the given record type.
        return RecordId.Hex(recordType, borg);
    }

    /// <summary>
    /// A kind missing from the table gives null, meaning no visual. A kind that is present must
    /// point at an Actor Borg, or Visual throws.
    /// </summary>
    private static RecordId? Actor(BorgArchive archive, IReadOnlyDictionary<int, VisualBorg> table, int kind, string what) =>
        !table.TryGetValue(kind, out VisualBorg visual) ? null : Visual(archive, visual.Borg, BorgType.Actor, "actor", $"{what} {kind}'s actor");

    /// <summary>
    /// Same as Actor, but the Borg must be a Scene and the id uses the "scene" type.
    /// </summary>
    private static RecordId? Aura(BorgArchive archive, IReadOnlyDictionary<int, VisualBorg> table, int kind, string what) =>
        !table.TryGetValue(kind, out VisualBorg visual) ? null : Visual(archive, visual.Borg, BorgType.Scene, "scene", $"{what} {kind}'s aura");

    /// <summary>The spells' handles, in the order the spell list keeps, with every spell's foreground and background.</summary>
    public static List<SpellRecord> WithVisuals(List<SpellRecord> spells, SpellVisualTables tables, BorgArchive archive) =>
        [.. spells.Select(s =>
        {
            // Every spell needs a Position, because all three visual tables are keyed by it.
            if (s.Position is not { } kind)
            {
                throw new InvalidDataException($"{s.Id} has no place in the spell list.");
            }

            RecordId? caster = Actor(archive, tables.Caster, kind, "Spell");
            RecordId? target = Actor(archive, tables.Target, kind, "Spell");
            RecordId? aura = Aura(archive, tables.Aura, kind, "Spell");

            // A spell with no caster, target or aura comes back unchanged, keeping whatever
            // Visuals and Strike it had. Otherwise Memory is read only for the sides that were
            // found, and Strike comes from the target's cast length, else the caster's, else 1.
            return caster is null && target is null && aura is null
                ? s
                : s with
                {
                    Visuals = new MagicVisuals(
                        Caster: caster,
                        Target: target,
                        TargetAtHead: tables.TargetAtHead.Contains(kind),
                        Aura: aura,
                        CasterMemory: caster is null ? 0 : tables.Caster[kind].Memory,
                        TargetMemory: target is null ? 0 : tables.Target[kind].Memory),

                    Strike = target.HasValue
                        ? SpellStrike.Share(SpellStrike.CastLength(archive, tables.Target[kind].Borg))
                        : caster.HasValue ? SpellStrike.Share(SpellStrike.CastLength(archive, tables.Caster[kind].Borg)) : 1f,
                };
        })];

    /// <summary>The potions' uses. The rest keep what the ROM counts.</summary>
    public static List<ItemRecord> WithPotionVisuals(List<ItemRecord> items, SpellVisualTables tables, BorgArchive archive)
    {
        // Maps the item id of each potion 0 to 16 back to its index. ToDictionary throws if two
        // indexes give the same id.
        Dictionary<RecordId, int> kinds = Enumerable.Range(0, 17).ToDictionary(
            i => DbRecordIds.Required(ItemId.Of(DbType.Potion, (byte)i), null),
            i => i);

        return [.. items.Select(item =>
        {
            // Items that are not potions pass through untouched.
            if (!kinds.TryGetValue(item.Id, out int kind))
            {
                return item;
            }

            RecordId? caster = Actor(archive, tables.Potion, kind, "Potion");
            RecordId? aura = Aura(archive, tables.PotionAura, kind, "Potion");

            // A potion's actor goes in the Target slot, with Caster left null and TargetAtHead
            // false. Strike is not set for items.
            return caster is null && aura is null
                ? item
                : item with
                {
                    Visuals = new MagicVisuals(
                        Caster: null,
                        Target: caster,
                        TargetAtHead: false,
                        Aura: aura,
                        CasterMemory: 0,
                        TargetMemory: caster is null ? 0 : tables.Potion[kind].Memory),
                };
        })];
    }

    private static RecordId Stat(int n) => RecordId.Decimal("stat", n);
    private static RecordId Skill(int n) => RecordId.Decimal("skill", n);
    /// <summary>
    /// Spell ids are hex, so Spell(818) names the record written as 0x332.
    /// </summary>
    private static RecordId Spell(int id) => RecordId.Hex("spell", id);

    /// <summary>
    /// One spell's hand-set data. By default it has no duration, is never resisted, has no target
    /// filter and is not an area.
    /// </summary>
    private sealed record Fact(
        int Id,
        string Name,
        int Ai,
        IReadOnlyList<Effect> Effects,
        EffectDuration? Duration = null,
        Resisted Resisted = Resisted.Never,
        TargetFilter? Filter = null,
        IReadOnlyList<RecordId>? NotResistedBy = null,
        bool Area = false);

    /// <summary>
    /// Positional shorthand for building a Fact from arrays, so the table rows stay short.
    /// </summary>
    private static Fact F(int id, string name, int ai, Effect[] effects, EffectDuration? duration = null, Resisted resisted = Resisted.Never, TargetFilter? filter = null, RecordId[]? notResistedBy = null, bool area = false) =>
        new(id, name, ai, effects, duration, resisted, filter, notResistedBy, area);

    /// <summary>
    /// Stat change per level. Curses pass a negative value, as Debilitation does with -2.
    /// </summary>
    private static Effect Boost(int stat, float perLevel) => new StatEffect(Stat(stat), Magnitude.Per(perLevel));

    internal static Effect Ward(MagicSchool school) => new WardEffect(school, Magnitude.Per(6));

    internal static Effect Disperse(MagicSchool school) => new DispelEffect(school);

    /// <summary>
    /// count six-sided dice with no bonus; for example, count 2 gives Dice(2, 6, 0).
    /// </summary>
    internal static Effect DamagePerRound(int count) => new DamagePerRoundEffect(new Dice(count, 6, 0));

    /// <summary>
    /// Fixed magnitude equal to dice. Elements may be empty, as for Crushing Death and Whitefire.
    /// </summary>
    internal static Effect Damage(int dice, params Element[] elements) => new DamageEffect(Magnitude.Fixed(dice), elements);

    internal static Effect Protection() => new ProtectionEffect(Magnitude.Per(2), null);

    /// <summary>
    /// Unlike Protection, this has a second per-level magnitude of 1 for the Spirit and Starlight
    /// shields.
    /// </summary>
    internal static Effect LayeredProtection() => new ProtectionEffect(Magnitude.Per(2), Magnitude.Per(1));

    /// <summary>
    /// The hand-written spell facts. Row order does not matter, because WithEffects keys them by
    /// id, and a repeated id would throw there.
    /// </summary>
    private static IReadOnlyList<Fact> Facts(EngineTables tables)
    {
        // Resolves five entity list places into the filter that Control Elem and Banishing share.
        // Required throws if any place does not resolve.
        RecordId[] PartyKinds = new[] { 194, 196, 197, 199, 191 }.Select(p => DbRecordIds.Required(tables.EntityList[p], $"entity list place {p}")).ToArray();

        // Checks that the place holds the expected ItemId before resolving it. If the list is
        // shifted, this throws rather than pointing spells at another entity.
        static RecordId EntityAt(EngineTables tables, int place, int expected)
        {
            if (tables.EntityList[place] != new ItemId((ushort)expected))
            {
                throw new InvalidDataException($"Entity list place {place} is {tables.EntityList[place]}, not 0x{expected:X4}.");
            }

            return DbRecordIds.Required(tables.EntityList[place], $"entity list place {place}");
        }

        // Unlike the entities below, this place is resolved without checking its value. It becomes
        // the Immobilise effects' own list.
        RecordId undead = DbRecordIds.Required(tables.EntityList[172], "entity list place 172");
        // Used both as Control Marquis's only target and as the one entity Wall Of Bones does not
        // resist.
        RecordId marquis = EntityAt(tables, 170, 545);
        RecordId zombie = EntityAt(tables, 190, 614);
        RecordId skeleton = EntityAt(tables, 182, 652);
        RecordId[] own = [undead];
        // The drain list for Wraith Touch, which leaves Endurance and Stamina out.
        RecordId[] stats = [Stat(Intelligence), Stat(Willpower), Stat(Dexterity), Stat(Strength)]; // Intelligence, Willpower, Dex, Strength

        // Fireball is the only fact with area set, so it is the only spell WithEffects requires at
        // AreaKind. Wind's three effects each name who they apply to through For.
        return
        [
            F(829, "Immolation", 22, [DamagePerRound(1)], Lasting, Resisted.Always),
            F(828, "Escape", 0, [new FleeEffect()]),
            F(824, "Remove Poison", 83, [new CureEffect([Spell(818)], BeatsMargin: true)]),
            F(768, "Air Shield", 61, [Protection()], Lasting),
            F(769, "Control Elem", 84, [new CharmEffect()], Lasting, Resisted.Always, new TargetFilter(PartyKinds, null)),
            F(770, "Debilitation", 31, [Boost(Strength, -2)], Lasting, Resisted.Always),
            F(771, "Dragon Flames", 12, [Damage(2, Element.Fire)], resisted: Resisted.Always),
            F(772, "Earth Smite", 13, [Damage(4, Element.Earth)], resisted: Resisted.Always),
            F(773, "Fireball", 14, [new DamageEffect(Magnitude.Per(1), [Element.Fire])], resisted: Resisted.Always, area: true),
            F(774, "Lightning", 11, [Damage(2, Element.Air)], resisted: Resisted.Always),
            F(776, "Strength", 51, [Boost(Strength, 2)], Lasting),
            F(777, "Wind", 12, [new DamageEffect(Magnitude.Fixed(2), [Element.Air]) { For = EffectFor.Any }, new StaminaEffect(Magnitude.Per(2), false, false, true) { For = EffectFor.Caster }, new WeatherEffect(0, null) { For = EffectFor.Caster }], Lasting, Resisted.Opponents),
            F(826, "Teleportation", 0, [new TeleportEffect()]),
            F(823, "Brilliance", 53, [Boost(Intelligence, 2)], Lasting),
            F(822, "Stupidity", 33, [Boost(Intelligence, -2)], Lasting, Resisted.Always),
            F(778, "Banishing", 82, [new BanishEffect()], resisted: Resisted.Always, filter: new TargetFilter(PartyKinds, null)),
            F(780, "Charming", 84, [new CharmEffect()], Lasting, Resisted.Always, new TargetFilter(null, [EntityCategory.Undead])),
            F(781, "Control Marquis", 0, [new CharmEffect()], Lasting, Resisted.Always, new TargetFilter([marquis], null)),
            F(783, "Detecting Traps", 0, []),
            F(784, "Endurance", 52, [Boost(Endurance, 2)], Lasting),
            F(785, "Opening", 0, []),
            F(786, "Sense Aura", 0, [new SenseAuraEffect()], resisted: Resisted.Always),
            F(787, "Weakness", 32, [Boost(Endurance, -2)], Lasting, Resisted.Always),
            F(831, "Cheat Death", 82, [new CheatDeathEffect()], Lasting),
            F(827, "Acid Bolt", 22, [DamagePerRound(1)], Lasting, Resisted.Always),
            F(820, "Aura of Death", 0, [new MoraleEffect(Magnitude.Per(-1))], Lasting, Resisted.Always),
            F(819, "Wraith Touch", 36, [new DrainStatEffect(stats, new Dice(2, 6, 0))], UntilBattleEnds, Resisted.Always),
            F(788, "Control Zombies", 84, [new CharmEffect()], Lasting, Resisted.Always, new TargetFilter([zombie, skeleton], null)),
            F(789, "Crushing Death", 13, [Damage(4)], resisted: Resisted.Always),
            F(790, "Darkness", 85, [new PartOfDayEffect(Night: true)], Lasting),
            F(791, "Haste", 73, [new FieldRadiusEffect(Magnitude.Per(1))], Lasting),
            F(792, "Exhaustion", 34, [Boost(Stamina, -2)], Lasting, Resisted.Always),
            F(793, "Stamina", 54, [Boost(Stamina, 2)], Lasting),
            F(794, "Tap Stamina", 55, [new StaminaEffect(Magnitude.Per(-2)), new StaminaEffect(Magnitude.Per(2), ToCaster: true)], Lasting, Resisted.Always),
            F(795, "Wall Of Bones", 42, [new ImmobiliseEffect(0, own)], Lasting, Resisted.Always, notResistedBy: [marquis]),
            F(796, "Spirit Shield", 61, [LayeredProtection()], Lasting),
            F(818, "Poison", 21, [new PoisonEffect(Magnitude.Per(0.5f))], Lasting, Resisted.Always),
            F(830, "Mirror", 72, [new ReflectEffect(Magnitude.Per(3))], Lasting),
            F(797, "vs. Elemental", 71, [Ward(MagicSchool.Elemental)], Lasting),
            F(798, "vs. Naming", 71, [Ward(MagicSchool.Naming)], Lasting),
            F(799, "vs. Necromancy", 71, [Ward(MagicSchool.Necromancy)], Lasting),
            F(800, "vs. Star", 71, [Ward(MagicSchool.Star)], Lasting),
            F(801, "Dispel Elemental", 81, [Disperse(MagicSchool.Elemental)]),
            F(802, "Dispel Naming", 81, [Disperse(MagicSchool.Naming)]),
            F(803, "Dispel Necro", 81, [Disperse(MagicSchool.Necromancy)]),
            F(804, "Dispel Star", 81, [Disperse(MagicSchool.Star)]),
            F(825, "Photosynthesis", 83, [new HealPerRoundEffect(DayOnly: true)], Lasting),
            F(821, "Solar Wrath", 0, [new MoraleEffect(Magnitude.Per(-1))], Lasting, Resisted.Always),
            F(806, "Starlight Shield", 61, [LayeredProtection()], Lasting),
            F(807, "Detect Moon Phase", 0, [new RevealPhaseEffect(Sun: false)]),
            F(808, "Detect Sun Phase", 0, [new RevealPhaseEffect(Sun: true)]),
            F(809, "Dexterity", 56, [Boost(Dexterity, 2)], Lasting),
            F(810, "Clumsiness", 35, [Boost(Dexterity, -2)], Lasting, Resisted.Always),
            F(811, "Frozen Doom", 42, [new ImmobiliseEffect(0, own)], Lasting, Resisted.Always),
            F(813, "Light", 85, [new PartOfDayEffect(Night: false)], Lasting),
            F(814, "Stealth", 0, [new SkillEffect(Skill(Stealth), Magnitude.Per(6))], Lasting), // Stealth
            F(815, "Stellar Gravity", 41, [new FieldRadiusEffect(Magnitude.Per(-1))], Lasting, Resisted.Always),
            F(816, "Web Of Starlight", 43, [new ImmobiliseEffect(2, own), DamagePerRound(2)], Lasting, Resisted.Always),
            F(817, "Whitefire", 13, [Damage(4)], resisted: Resisted.Always),
        ];
    }

    /// <summary>
    /// Fills each spell's effects, duration, aspect, Placed, resist rules, filter, AI value and
    /// area. It does not touch Visuals or Strike, so it can run before or after WithVisuals.
    /// </summary>
    public static List<SpellRecord> WithEffects(List<SpellRecord> spells, EngineTables tables)
    {
        // Both dictionaries throw on a repeated id, in the facts or in the ROM's spells.
        var facts = Facts(tables).ToDictionary(f => Spell(f.Id));
        Dictionary<RecordId, SpellRecord> byId = spells.ToDictionary(s => s.Id);
        // First direction of the check: every fact must name a spell the ROM has.
        foreach (RecordId missing in facts.Keys.Where(id => !byId.ContainsKey(id)))
        {
            throw new InvalidDataException($"A fact names {missing}, which the ROM lacks.");
        }

        return [.. spells.Select(s =>
        {
            // Second direction: every ROM spell must have a fact.
            if (!facts.TryGetValue(s.Id, out Fact? f))
            {
                throw new InvalidDataException($"The ROM's {s.Id} ({s.Name}) has no fact.");
            }

            // The fact carries both names, and where they disagree one of us has read the record wrong.
            if (f.Name != s.Name)
            {
                throw new InvalidDataException($"The fact for {s.Id} is for {f.Name}, but the ROM's spell is {s.Name}.");
            }

            // An area spell must have Position 8. A spell whose Position is not a number also
            // fails this check.
            if (f.Area && s.Position != AreaKind)
            {
                throw new InvalidDataException($"{s.Id} ({s.Name}) is an area, but the code keys the area by kind {AreaKind}, not {s.Position}.");
            }

            // Only the low two bits of Unk1E are read here. For example, 0x12 has low bits 2,
            // giving Solar, and bit 16 set, so Placed is true. The value 3 throws.
            Aspect aspect = (s.Unk1E & 3) switch { 0 => Aspect.None, 1 => Aspect.Lunar, 2 => Aspect.Solar, _ => throw new InvalidDataException($"{s.Id} is both Lunar and Solar.") };
            return s with
            {
                Effects = f.Effects,
                Duration = f.Duration,
                Aspect = aspect,
                Placed = (s.Unk1E & PlacedBit) != 0,
                Resisted = f.Resisted,
                NotResistedBy = f.NotResistedBy,
                Filter = f.Filter,
                AiValue = f.Ai,
                Area = f.Area,
            };
        })];
    }

    // ---- Potions ------------------------------------------------------------

    /// <summary>How a potion is used: the first four are spilled, the stealth potion is dosed, the rest are steady.</summary>
    public static PotionUse PotionUse(int potion) =>
        potion < 4 ? global::DRADALIA.Plugins.Records.PotionUse.Throw : potion == StealthPotion ? global::DRADALIA.Plugins.Records.PotionUse.DrinkInTrek : global::DRADALIA.Plugins.Records.PotionUse.DrinkInTrek | global::DRADALIA.Plugins.Records.PotionUse.DrinkInBattle;

    /// <summary>A potion's effects and how long they last; both null for a potion without any.</summary>
    public static (IReadOnlyList<Effect>? Effects, EffectDuration? Duration) Potion(int potion)
    {
        // Potions 0 to 8 have no duration. Indexes 11 and 12, negatives and anything above 16 fall
        // through to (null, null).
        return potion switch
        {
            0 => ([new BlastEffect(new Dice(4, 6, 0), false)], null),
            1 => ([new BlastEffect(new Dice(8, 6, 0), false)], null),
            2 => ([new BlastEffect(new Dice(0, 6, 15), true)], null),
            3 =>
            (
                [
                    new BlastEffect(new Dice(2, 6, 0), false),
                    new CorrodeEffect(new Dice(2, 6, 0)),
                ],
                null),

            4 => ([new HealEffect(15, 25)], null),

            5 =>
            (
                [
                    new CureEffect([Spell(792)], BeatsMargin: false), // Exhaustion
                    new StaminaEffect(Magnitude.Fixed(0), true, false, false),
                ],
                null),

            6 => ([new HealEffect(40, 60)], null),

            7 => ([new CureEffect([Spell(818)], BeatsMargin: false)], null), // Poison

            8 =>
            (
                [
                    new CureEffect([Spell(819), Spell(770), Spell(787), Spell(792), Spell(822), Spell(810)], BeatsMargin: false), // WraithTouch, Debilitation, Weakness, Exhaustion, Stupidity, Clumsiness
                ],
                null),

            9 => ([new StatEffect(Stat(Strength), Magnitude.Fixed(10))], PotionLasts), // Strength

            10 => ([new StatEffect(Stat(Dexterity), Magnitude.Fixed(10))], PotionLasts), // Dexterity

            13 => ([new SkillEffect(Skill(Loremaster), Magnitude.Fixed(3))], PotionLasts), // Loremaster

            14 => ([new SkillEffect(Skill(Diplomat), Magnitude.Fixed(3))], PotionLasts), // Diplomat

            15 => ([new ProtectionEffect(Magnitude.Fixed(15), null)], PotionLasts),

            StealthPotion => ([new SkillEffect(Skill(Stealth), Magnitude.Fixed(3))], PotionLasts), // Stealth

            _ => (null, null),
        };
    }
}
