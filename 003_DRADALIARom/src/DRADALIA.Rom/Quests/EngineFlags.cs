using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Quests;

/// <summary>
/// A range of engine flags the game computes rather than stores.
/// </summary>
/// <param name="First">The first flag in the range.</param>
/// <param name="Bits">How many flags the range covers, from First upwards.</param>
/// <param name="Description">What the range holds.</param>
public sealed record EngineFlagRange(ushort First, int Bits, string Description)
{
    /// <summary>The last flag the range covers.</summary>
    public ushort Last => (ushort)(First + Bits - 1);
}

/// <summary>
/// A single engine flag – one the game writes or reads – and what it means.
/// </summary>
/// <param name="Flag">The flag.</param>
/// <param name="Description">Where in the game it is written or read.</param>
public sealed record EngineFlag(ushort Flag, string Description);

/// <summary>
/// Engine flags: flags the game itself sets or reads rather than stores in ROM scripts.
/// </summary>
public static class EngineFlags
{
    /// <summary>A new journal entry is waiting.</summary>
    public const ushort NewJournalEntry = 3617;

    /// <summary>Party skill checks in dialogue roll 0–21 while set.</summary>
    public const ushort RandomSkillChecks = 3717;

    /// <summary>Set while the game checks for a camp dialogue.</summary>
    public const ushort CampCheck = 4240;

    /// <summary>Camping can be ambushed while set.</summary>
    public const ushort CampAmbushes = 5004;

    /// <summary>The help script flag.</summary>
    public const int HelpScript = 1355;

    /// <summary>The journal triggers flag.</summary>
    public const ushort JournalTriggers = 5556;

    /// <summary>Set after the Goblin Ambush, when Alaron wakes in Oriana's hut.</summary>
    public const ushort GoblinAmbushEnded = 47;

    // --- Computed ranges -----------------------------------------------------

    /// <summary>The moon phase.</summary>
    public static EngineFlagRange MoonPhase { get; } = new(2299, 2, "Moon phase");

    /// <summary>The time of day.</summary>
    public static EngineFlagRange TimeOfDay { get; } = new(2301, 3, "Time of day");

    /// <summary>The day of the season.</summary>
    public static EngineFlagRange DayOfSeason { get; } = new(2304, 6, "Day of the season (week × 7 + day of the week)");

    /// <summary>The season.</summary>
    public static EngineFlagRange Season { get; } = new(2310, 3, "Season");

    /// <summary>The day of the week.</summary>
    public static EngineFlagRange DayOfWeek { get; } = new(2313, 3, "Day of the week");

    /// <summary>The week of the season.</summary>
    public static EngineFlagRange Week { get; } = new(2316, 3, "Week of the season");

    /// <summary>The rain.</summary>
    public static EngineFlagRange Rain { get; } = new(2319, 2, "Rain");

    /// <summary>The terrain type.</summary>
    public static EngineFlagRange Terrain { get; } = new(2321, 4, "Terrain type");

    /// <summary>
    /// The engine flags the game computes instead of storing, in ascending
    /// order.
    /// </summary>
    public static IReadOnlyList<EngineFlagRange> Ranges { get; } =
    [
        MoonPhase,
        TimeOfDay,
        DayOfSeason,
        Season,
        DayOfWeek,
        Week,
        Rain,
        Terrain,
        new EngineFlagRange(NewJournalEntry, 1, "A new journal entry is waiting"),
        new EngineFlagRange(CampCheck, 1, "Set while the game checks for a camp dialogue"),
    ];

    /// <summary>The party's skill-highs read by dialogue checks, which the game never writes.</summary>
    public static IReadOnlyList<EngineFlagRange> NeverWritten { get; } =
    [
        new EngineFlagRange(2325, 5, "Party's best Intelligence"),
        new EngineFlagRange(2330, 5, "Party's best Willpower"),
        new EngineFlagRange(2335, 5, "Party's best Endurance"),
        new EngineFlagRange(2340, 5, "Party's best Dexterity"),
        new EngineFlagRange(2345, 5, "Party's best Strength"),
        new EngineFlagRange(2350, 5, "Party's best Mechanic"),
        new EngineFlagRange(2355, 5, "Party's best Diplomat (no table entry)"),
        new EngineFlagRange(2360, 5, "Party's best Loremaster (the table's entry is 2360 alone)"),
        new EngineFlagRange(2365, 5, "Party's best Wizard"),
    ];

    // --- Bosses --------------------------------------------------------------

    /// <summary>The boss flag each rom-flag item names.</summary>
    public static IReadOnlyDictionary<ItemId, ushort> BossFlags { get; } = new Dictionary<ItemId, ushort>
    {
        [new ItemId(541)] = 154,
        [new ItemId(548)] = 3204,
        [new ItemId(531)] = 458,
        [new ItemId(663)] = 3738,
        [new ItemId(662)] = 3737,
        [new ItemId(661)] = 3736,
        [new ItemId(660)] = 3735,
        [new ItemId(659)] = 3734,
        [new ItemId(658)] = 3733,
        [new ItemId(664)] = 3739,
        [new ItemId(610)] = 533,
    };

    // --- Single flags --------------------------------------------------------

    /// <summary>Single flags the game writes itself.</summary>
    public static IReadOnlyList<EngineFlag> Writes { get; } =
    [
        new EngineFlag(GoblinAmbushEnded, "Set after the Goblin Ambush, when Alaron wakes in Oriana's hut"),
        new EngineFlag(566, "Set when the Shadow merges with Alaron in combat"),
        new EngineFlag(622, "Set when Sholeh dies in combat"),
        new EngineFlag(3611, "Set the first time a trainer teaches a spell, for the spell help"),
        new EngineFlag(3612, "Set the first time the party buys a potion, for the potion help"),
        new EngineFlag(3673, "Set by the SLASHING cheat"),
        new EngineFlag(3675, "Set by the DARKSIDE cheat"),
        new EngineFlag(3693, "Set by the !CHEATER cheat, which retail allows once"),
        new EngineFlag(3694, "Set by the !BINGO cheat, which retail allows once"),
    ];

    /// <summary>Single flags the game reads itself.</summary>
    public static IReadOnlyList<EngineFlag> Reads { get; } =
    [
        new EngineFlag(590, "Alaron has his True Name while set"),
        new EngineFlag(3442, "When the Rooughah scene (Borg13 1268) ends, the Roog cinematic plays if this is set"),
        new EngineFlag(RandomSkillChecks, "Party skill checks in dialogue roll 0–21 while set"),
        new EngineFlag(CampAmbushes, "Camping can be ambushed while set"),
        new EngineFlag(5017, "The lighthouse chunks swap to their lit scenes while set"),
        new EngineFlag(5626, "Read after some map object actions; the result is never used"),
    ];
}
