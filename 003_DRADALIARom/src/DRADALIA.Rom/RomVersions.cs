/*
 * Maps every known ROM version to a RomLayout of addresses and lengths for its code, database and
 * string tables. Two row tables hold each table's length and NA 1.0 address, plus a separate debug
 * address for code tables. Place builds a layout by shifting each NA 1.0 address through Moves, or
 * by taking code addresses straight from a selector. Place can also override the map chunk list
 * address and individual string table lengths. Versions are built once as static properties, and
 * Get and FindBySha1 look them up in All.
 */
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom;

/// <summary>Every tested version, and the rows the tables in it are found at.</summary>
public static class RomVersions
{
    /// <summary>
    /// NA 1.0 address of the Borg archive. Debug's first move starts here, so in Debug this address
    /// lands at 946720 + 60288 = 1007008.
    /// </summary>
    private const int BorgArchive = 946720;
    /// <summary>
    /// NA 1.0 address of the Borg list, shifted through Moves like the other block addresses.
    /// </summary>
    private const int BorgList = 33070096;
    /// <summary>
    /// NA 1.0 start of the database block, the same address as the Entities row, which is the first
    /// row in Block.
    /// </summary>
    private const int DbBlock = 33303472;
    /// <summary>
    /// NA 1.0 address of the map chunk lists. Debug passes its own value, because 900496 lies
    /// before Debug's first move at 946720, and Moves.Of would throw on it.
    /// </summary>
    private const int MapChunkLists = 900496;

    /// <summary>Each code table's length and its address in NA 1.0 and in debug.</summary>
    private static readonly CodeRow[] Code =
    [
        new(CodeTable.SpellVisualRefusedResisted, 12, 574680, 613528),
        new(CodeTable.SpellVisualCasterActor, 360, 579392, 618248),
        new(CodeTable.SpellVisualTargetHead, 56, 579752, 618608),
        new(CodeTable.SpellVisualTargetActor, 408, 579808, 618664),
        new(CodeTable.SpellVisualAura, 448, 580216, 619072),
        new(CodeTable.SpellVisualPotionActor, 196, 580664, 619520),
        new(CodeTable.SpellVisualPotionAura, 224, 580860, 619716),
        new(CodeTable.ParticleTextures, 68, 844896, 890040),
        new(CodeTable.ContainerSounds, 48, 845264, 891456),
        new(CodeTable.AlwaysAnimated, 20, 845392, 891584),
        new(CodeTable.SkyGradients, 36, 846672, 894624),
        new(CodeTable.GameOverScenes, 12, 847328, 895648),
        new(CodeTable.OverworldMusicScenes, 76, 848668, 897924),
        new(CodeTable.JundarMusicScenes, 16, 848744, 898000),
        new(CodeTable.BattleMusic, 20, 848760, 898016),
        new(CodeTable.CreditsCards, 33, 851040, 901328),
        new(CodeTable.PotionDescriptions, 64, 852832, 903392),
        new(CodeTable.ItemDescriptions, 332, 852896, 903496),
        new(CodeTable.SpellDescriptions, 224, 853228, 903848),
        new(CodeTable.WorldMapTowns, 36, 857888, 909136),
        new(CodeTable.RegionFlags, 1956, 859756, 911308),
        new(CodeTable.ScriptBattleFlags, 12, 862848, 915264),
        new(CodeTable.CastingFactors, 52, 865740, 919388),
        new(CodeTable.WeaponModels, 134, 867092, 920852),
        new(CodeTable.ItemModels, 14, 867228, 920988),
        new(CodeTable.SpellSymbols, 110, 867416, 921172),
        new(CodeTable.PotionNotNow, 38, 867664, 921448),
        new(CodeTable.PotionNotInTrek, 41, 867704, 921488),
        new(CodeTable.AuraImmune, 13, 867860, 921644),
        new(CodeTable.AuraResistant, 16, 867876, 921660),
        new(CodeTable.AuraVulnerable, 17, 867892, 921676),
        new(CodeTable.AuraResistantBelow, 4, 867912, 921696),
        new(CodeTable.AuraFollower, 9, 867920, 921704),
        new(CodeTable.AuraLeader, 7, 867932, 921716),
        new(CodeTable.AuraHitpoints, 19, 867940, 921724),
        new(CodeTable.AuraLevel, 10, 867960, 921744),
        new(CodeTable.AuraProtection, 26, 867972, 921756),
        new(CodeTable.PartyFlags, 84, 869060, 923452),
        new(CodeTable.PartyDeathFlags, 56, 869144, 923536),
        new(CodeTable.ScrollNoSpell, 87, 869212, 923604),
        new(CodeTable.SkillTrainingCosts, 48, 869584, 923964),
        new(CodeTable.WeaponTrainingCosts, 44, 869632, 924028),
        new(CodeTable.StatTrainingCosts, 28, 869920, 924400),
        new(CodeTable.WeaponSounds, 536, 872656, 927424),
        new(CodeTable.CombatNoItems, 36, 873524, 928292),
        new(CodeTable.CombatNoSpells, 30, 873560, 928328),
        new(CodeTable.CombatLayOnHands, 13, 873600, 928368),
        new(CodeTable.CombatHealWithHerbs, 16, 873616, 928384),
        new(CodeTable.CombatPerform, 8, 873632, 928400),
        new(CodeTable.SpellVisualJumpTables, 1060, 874648, 929800),
        new(CodeTable.ArmorRecipes, 30, 886080, 945424),
        new(CodeTable.PotionRecipes, 105, 886112, 945456),
        new(CodeTable.CampDialogueFlags, 18, 886256, 945664),
        new(CodeTable.CampfireScenes, 40, 886276, 945684),
        new(CodeTable.FontFaces, 24, 896776, 956696),
        new(CodeTable.LensFlare, 128, 911216, 971312),
        new(CodeTable.Clouds, 1568, 911368, 971464),
        new(CodeTable.SkyObjects, 1880, 912968, 973064),
        new(CodeTable.InventoryOrder, 32, 914944, 975200),
        new(CodeTable.EquipmentSlotImages, 60, 915056, 975312),
        new(CodeTable.MenuIcons, 1284, 915200, 975456),
        new(CodeTable.WorldMapPieces, 160, 916544, 976800),
        new(CodeTable.MinimapSections, 36, 919460, 979716),
        new(CodeTable.MinimapFlagImages, 224, 919496, 979752),
        new(CodeTable.ScriptSounds, 160, 919904, 980160),
        new(CodeTable.ScriptEndings, 48, 920092, 980348),
        new(CodeTable.FootstepEntries, 392, 920160, 980432),
        new(CodeTable.StepSets, 320, 920552, 980824),
        new(CodeTable.StepSounds, 384, 920872, 981144),
        new(CodeTable.VoiceSounds, 504, 921256, 981528),
        new(CodeTable.SpellSounds, 236, 921760, 982032),
        new(CodeTable.Cinematics, 64, 922496, 982768),
        new(CodeTable.CinematicFades, 16, 923032, 983304),
        new(CodeTable.FlycamSequences, 120, 923100, 983372),
        new(CodeTable.BowKindWeapons, 9, 923656, 983928),
        new(CodeTable.ThrownKindWeapons, 9, 923668, 983940),
        new(CodeTable.ArmorList, 68, 923728, 984000),
        new(CodeTable.DialogEntityList, 37, 923904, 984176),
        new(CodeTable.EntityModels, 6216, 923952, 984224),
        new(CodeTable.DialogEntityModels, 660, 930168, 990440),
        new(CodeTable.EntityList, 221, 930880, 991152),
        new(CodeTable.WeaponsWithModels, 67, 931104, 991376),
        new(CodeTable.ItemsWithModels, 14, 931172, 991444),
        new(CodeTable.ItemList, 394, 931216, 991488),
        new(CodeTable.SpellList, 59, 931648, 991920),
        new(CodeTable.WeaponList, 105, 931728, 992000),
        new(CodeTable.LevelExp, 168, 931844, 992120),
        new(CodeTable.PotionPrices, 34, 932016, 992288),
        new(CodeTable.MustTakeItems, 42, 932064, 992336),
        new(CodeTable.ReservedItems, 160, 932112, 992400),
        new(CodeTable.KeyItemFlags, 62, 932272, 992560),
        new(CodeTable.KeyItems, 62, 932336, 992624),
        new(CodeTable.KeyItemRegionFlags, 62, 932400, 992688),
        new(CodeTable.KeyEquipment, 26, 932464, 992752),
        new(CodeTable.CampFactors, 120, 932664, 992952),
        new(CodeTable.StatCaps, 56, 932836, 993124),
        new(CodeTable.SeasonPrecipitation, 8, 932928, 993216),
        new(CodeTable.TerrainPrecipitation, 28, 932936, 993224),
        new(CodeTable.TerrainPrecipitationScale, 112, 932964, 993252),
        new(CodeTable.FontGlyphs, 108, 939712, 1000000),
        new(CodeTable.FontColors, 36, 939820, 1000108),
    ];

    /// <summary>Each table in the database block, with its length and its address in NA 1.0.</summary>
    private static readonly BlockRow[] Block =
    [
        new(DbTable.Entities, 30088, DbBlock),
        new(DbTable.Weapons, 5088, 33333568),
        new(DbTable.Armor, 3280, 33338656),
        new(DbTable.Spells, 2160, 33341936),
        new(DbTable.Items, 8720, 33344096),
        new(RomStringTable.Items, 3792, 33352816),
        new(RomStringTable.Stats, 752, 33356608),
        new(RomStringTable.Spells, 5024, 33357360),
        new(RomStringTable.Skills, 1936, 33362384),
        new(RomStringTable.PotionDetails, 2688, 33364320),
        new(DbTable.Chests, 3536, 33367008),
        new(DbTable.Shops, 8112, 33370544),
        new(DbTable.DialogEntities, 892, 33378656),
        new(DbTable.GameStateMod, 22516, 33379548),
        new(DbTable.GameStateFunnel, 47792, 33402064),
        new(DbTable.AudioKeys, 5120, 33449856),
        new(RomStringTable.Common, 10288, 33454976),
        new(RomStringTable.Copyright, 384, 33465264),
        new(DbTable.Journal, 8336, 33465648),
        new(DbTable.TheatreMenu, 96, 33473984),
        new(DbTable.CinematicText, 3344, 33474080),
        new(DbTable.CinematicTextIndex, 528, 33477424),
        new(RomStringTable.Controller, 1040, 33477952),
        new(RomStringTable.Combat, 1280, 33478992),
        new(DbTable.CampEncounters, 2160, 33480272),
        new(RomStringTable.Cheats, 240, 33482432),
        new(RomStringTable.Credits, 1824, 33482672),
        new(RomStringTable.PotionNames, 256, 33484496),
    ];

    /// <summary>
    /// A single move starting at 0 with a shift of 0 maps every non-negative address to itself, so
    /// NA 1.0 uses the rows unchanged.
    /// </summary>
    public static RomVersion Na10 { get; } = new(RomVersionId.Na10, "NA 1.0", "47ae795a2b12783a13e2b8d03439ce9a39fc826c", false, Place(new((0, 0))));
    public static RomVersion Na11 { get; } = new(RomVersionId.Na11, "NA 1.1", "f80e135e7e962308f51bb9f7600b25213549c688", false,
        Place(new((572100, -196), (579344, -180), (581092, -16), (896776, 64), (33465264, 368), (33478992, 624)),
              resized: new() { [RomStringTable.Common] = 10592, [RomStringTable.Controller] = 1296 }));
    /// <summary>
    /// Code tables take their addresses from CodeRow.Debug instead of from the moves. Block tables
    /// shift by 60288 until PotionNames. Credits shrinks from 1824 to 1776, a loss of 48, so
    /// PotionNames moves 60288 - 48 = 60240, from 33484496 to 33544736.
    /// </summary>
    public static RomVersion Debug { get; } = new(RomVersionId.Debug, "Debug 02.01d-PRERELEASE", "8169959ae059869b46461712a829ca0fe15c902c", true,
        Place(new((BorgArchive, 60288), (33484496, 60240)), code: row => row.Debug, mapChunkLists: 960592, resized: new() { [RomStringTable.Credits] = 1776 }));
    /// <summary>
    /// Get uses Single, so it throws for an id that is missing from this list or appears twice.
    /// FindBySha1 returns the first match ignoring case, or null.
    /// </summary>
    public static IReadOnlyList<RomVersion> All { get; } = [Na10, Na11, Debug];

    /// <summary>A version by its <see cref="RomVersion.Id"/>.</summary>
    public static RomVersion Get(RomVersionId id) => All.Single(v => v.Id == id);

    /// <summary>The version holding a ROM's bytes of this SHA-1, or null for a mod or an unknown one.</summary>
    public static RomVersion? FindBySha1(string sha1) => All.FirstOrDefault(v => string.Equals(v.Sha1, sha1, StringComparison.OrdinalIgnoreCase));

    /// <summary>Where a version's tables are, its <see cref="RomLayout"/>, from the rows this file knows of each table.</summary>
    private static RomLayout Place(Moves moves, Func<CodeRow, int>? code = null, int? mapChunkLists = null, Dictionary<RomStringTable, int>? resized = null) => new()
    {
        CodeTables = Code.ToDictionary(row => row.Table, row => new RomRange(code?.Invoke(row) ?? moves.Of(row.Na10), row.Length)),
        DbTables = Block.Where(row => row.Table is DbTable).ToDictionary(row => (DbTable)row.Table, row => new RomRange(moves.Of(row.Na10), row.Length)),
        StringTables = Block.Where(row => row.Table is RomStringTable)
                            .ToDictionary(row => (RomStringTable)row.Table, row => new RomRange(moves.Of(row.Na10),
                                row.Table is RomStringTable table && resized is not null && resized.TryGetValue(table, out int newLength) ? newLength : row.Length)),
        BorgArchive = moves.Of(BorgArchive), BorgList = moves.Of(BorgList),
        MapChunkLists = mapChunkLists ?? moves.Of(MapChunkLists), DbBlock = moves.Of(DbBlock),
    };

    /// <summary>Places an address from <see cref="Na10"/> in another version, shifted by the last step that starts at or before it.</summary>
    private sealed class Moves(params (int From, int By)[] steps)
    {
        /// <summary>Each shift and the address it starts at, in increasing order of start.</summary>
        private readonly (int From, int By)[] steps = steps;

        /// <summary>
        /// Returns the NA 1.0 address shifted by the move that covers it. This depends on steps
        /// being sorted by From, because the scan takes the last start that is not past the
        /// address.
        /// </summary>
        public int Of(int na10)
        {
            // Scans from the end so that the highest start at or below the address wins. For NA
            // 1.1, Common at 33454976 is below 33465264, so it takes the move at 896776 and lands
            // at 33455040.
            for (int i = steps.Length - 1; i >= 0; i--) if (steps[i].From <= na10) return na10 + steps[i].By;
            // An address below every start has no known position in this version, so the method
            // fails instead of guessing.
            throw new NotSupportedException($"0x{na10:X7} is before where this version's moves from NA 1.0 are known.");
        }
    }

    /// <summary>
    /// Length and the two absolute addresses of a code table. Debug is read only when Place is
    /// given the row =&gt; row.Debug selector.
    /// </summary>
    private readonly record struct CodeRow(CodeTable Table, int Length, int Na10, int Debug);

    /// <summary>
    /// Table is typed as Enum so one list can hold both DbTable and RomStringTable rows. Place
    /// splits them with type tests, and a row of any other enum type would end up in neither
    /// dictionary.
    /// </summary>
    private readonly record struct BlockRow(Enum Table, int Length, int Na10);
}
