using DRADALIA.Core.Characters;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// One fight, ready to run: who will stand, off what ground, and what may be looted on a
/// win. Immutable - the variable parts (which entity from a range, how the back row fills)
/// are drawn when the fight is raised, so the same setup rolls differently each time (r11
/// 1034-1091).
/// </summary>
public sealed record BattleSetup(
    BattleSource Source,
    ChunkRef Place,
    int? Terrain,
    RecordId? Party,
    IReadOnlyList<PartyEnemy> Enemies,
    int? Arena,
    bool Ambush,
    bool CanFlee,
    RecordId? EncounterFlag,
    int CollisionByte = 0,
    int AniByte = 0)
{
    /// <summary>
    /// Hard cap on figures in one fight: both fill passes stop here even when the party record's
    /// max is larger.
    /// </summary>
    private const int MaxOnField = 12;

    /// <summary>
    /// Share of each kind dropped, indexed by avgLv * 3 / fieldLv. Since the trim only runs while
    /// the party is under the field's level, that index is 0, 1 or 2 there.
    /// </summary>
    private static readonly float[] LevelTrim = [0.3f, 0.2f, 0.1f, 0f];

    /// <summary>The enemy count wanted, from the party record (do-11 R0B1/R0B2, r11 450-483).</summary>
    public (int Min, int Max) Size { get; init; } = (0, 12);

    /// <summary>
    /// A battle from a party record on the current chunk. <paramref name="ambush"/> is the
    /// event's word - the record's own bit 4, or a .BIN battle-script condition.
    /// </summary>
    public static BattleSetup WithParty(
        BattleSource source, RecordId id, MonsterPartyObject party, ChunkRef place,
        int? terrain, bool ambush) =>
        new(source, place, terrain, id, party.Enemies, null, ambush, true, party.BattleFlag)
        {
            Size = (party.MinSize, party.MaxSize),
            BonusLoot = party.Loot,
            PartyGate = party.Enabled,
        };

    /// <summary>
    /// A surprise at camp: off the camping table for the terrain the party set down on,
    /// climbed one step for every level the party outgrows the biggest <c>camp_enemy...</c>
    /// <c>[amb_lv.]</c> names (r11 157-204).
    /// </summary>
    public static BattleSetup CampAmbush(
        ChunkRef place, int? terrain, PluginSet plugins, Party party)
    {
        // With no terrain there is no terrain record, so the wave comes back empty.
        IReadOnlyList<PartyEnemy> wave = CampAmbushers(
            terrain is int t ? TerrainRecord.Find(plugins, t) : null, plugins, party);
        // Party stays null with Source Camp, so EnemyList still draws this wave through
        // FillEnemies rather than the fixed list.
        return new BattleSetup(
            BattleSource.Camp, place, terrain, null, wave, null, true, false, null)
        {
            Size = (wave.Sum(e => e.Min), wave.Sum(e => e.Max)),
        };
    }

    /// <summary>
    /// Who waits for a sleeper on this ground, at the party's level (r11 01FB8D-01FCCC).
    /// </summary>
    public static IReadOnlyList<PartyEnemy> CampAmbushers(TerrainRecord? terrain,
        PluginSet plugins, Party party) =>
        terrain?.Ambushes is { Count: > 0 } ladder
            ? ladder[Math.Min(AmbushTier(plugins, party.AverageLevel), ladder.Count - 1)].Enemies
            : [];

    /// <summary>Camping.amb_lv boundaries crossed by the party's average level (r11 01FC01-01FC0C).</summary>
    public static int AmbushTier(PluginSet plugins, int level) =>
        plugins.Singleton<CampingRecord>().AmbushLevels is { } limits
            ? limits.Count(l => level > l) : 0;

    /// <summary>What a win from this fight is worth: the party's loot table.</summary>
    public RecordId? BonusLoot { get; init; }

    /// <summary>The party record's Enabled gate, carried with the fight.</summary>
    public FlagGate PartyGate { get; init; }

    /// <summary>
    /// A fight staged by a scripted event rather than taken from a field: the enemies, the
    /// arena, which bytes to restore when it ends, and the .BIN slot to set if the party
    /// wins.
    /// </summary>
    public static BattleSetup Scripted(IEnumerable<RecordId> enemies, int arena,
        int collisionByte, int aniByte, bool canFlee, RecordId? flag) =>
        new(BattleSource.Script, null, null, null,
            [.. enemies.Select(e => new PartyEnemy(e, 1, 1))], arena, false, canFlee, flag,
            collisionByte, aniByte);

    /// <summary>
    /// The same stage, another pack: a random fight.c raised inside a declared zone is this
    /// setup with its enemies replaced and their bounds recomputed (r14 6708-6763).
    /// </summary>
    public BattleSetup Against(RecordId id, MonsterPartyObject party) => this with
    {
        Party = id,
        Enemies = party.Enemies,
        EncounterFlag = party.BattleFlag,
        Size = (party.MinSize, party.MaxSize),
        BonusLoot = party.Loot,
        PartyGate = party.Enabled,
        Arena = null,
        CollisionByte = 0,
        AniByte = 0,
        CanFlee = true,
    };

    /// <summary>
    /// The enemies for this raising: drawn out of the party record, or named where none is
    /// (the camp wave, a zone's pack). Each range min is the mandatory start, then 0..max-min
    /// more.
    /// </summary>
    public IReadOnlyList<RecordId> EnemyList(
        Party party, Func<RecordId, int> level, IRandom random, RecordId fallback) =>
        Party is not null || Source == BattleSource.Camp
            ? FillEnemies(party, level, random, fallback)
            : [.. Enemies.SelectMany(e => Enumerable.Repeat(e.Entity, e.Min)).Take(MaxOnField)];

    /// <summary>
    /// Fills the enemy list from the record: the drawn sizes, level trimming, and
    /// the twelve-slot cap (r11 1106-1163).
    /// </summary>
    public IReadOnlyList<RecordId> FillEnemies(
        Party party, Func<RecordId, int> level, IRandom random, RecordId fallback)
    {
        // min decides whether a short pack survives, and max caps it, alongside MaxOnField.
        var (min, max) = Size;
        var pack = new List<RecordId>();
        bool full = false;
        // First pass: every kind's mandatory Min, in record order, until max or twelve is reached.
        foreach (var kind in Enemies)
        {
            for (int n = 0; n < kind.Min; n++)
            {
                pack.Add(kind.Entity);
                if (pack.Count >= max || pack.Count >= MaxOnField)
                {
                    full = true;
                    break;
                }
            }
            if (full)
                break;
        }
        // With max 0, the first pass still adds one entity before breaking, so this takes it back
        // off.
        if (pack.Count > max)
            pack.RemoveRange(max, pack.Count - max);

        // The rest is topped up from the spare size slots, but never past a size the max
        // size choice would break - a scrap of fewer than min is discarded whole.
        if (pack.Count < max && pack.Count < MaxOnField)
        {
            // Second pass: random extras per kind. Kinds whose Min is not below Max add nothing.
            foreach (var kind in Enemies)
            {
                if (kind.Min >= kind.Max)
                    continue;
                int extra = random.Range(0, kind.Max - kind.Min);
                for (int n = 0; n < extra; n++)
                {
                    pack.Add(kind.Entity);
                    if (pack.Count >= max || pack.Count >= MaxOnField)
                    {
                        full = true;
                        break;
                    }
                }
                if (full)
                    break;
            }
            // A pack that filled neither max nor twelve and still falls short of min is thrown
            // away, so the fallback stands in.
            if (!full && pack.Count < min)
                pack.Clear();
        }

        // Trimming runs after the size checks, so a trimmed pack may end up below min.
        TrimByLevel(pack, party, level);
        // The result is never empty: a single fallback entity stands in.
        return pack.Count > 0 ? pack : [fallback];
    }

    /// <summary>
    /// When the party's average level runs under the field's, three, two or one in ten of
    /// each kind are dropped, the most where the gap is widest (r11 1111-1156).
    /// </summary>
    private void TrimByLevel(List<RecordId> list, Party party, Func<RecordId, int> level)
    {
        // Nothing to average with an empty pack or an empty party.
        if (list.Count == 0 || party.Count == 0)
            return;
        byte avgLv = (byte)party.AverageLevel;
        // Integer mean of the pack's levels. Levels 8, 9 and 10 give 9.
        int fieldLv = list.Sum(level) / list.Count;
        if (fieldLv == 0 || avgLv >= fieldLv)
            return;

        // Party 4 against field 9: 12 / 9 = 1, so a factor of 0.2.
        float factor = LevelTrim[Math.Min(avgLv * 3 / fieldLv, LevelTrim.Length - 1)];
        foreach (var kind in Enemies)
        {
            // The count is truncated. Six of a kind at 0.2 gives 1.2, so one is removed. Three at
            // 0.3 gives 0.9, so none are.
            int kept = (int)(list.Count(e => e == kind.Entity) * factor);
            // Removes the earliest entries of that kind; kept is the number still to remove.
            for (int i = 0; i < list.Count && kept > 0; i++)
            {
                if (list[i] != kind.Entity)
                    continue;
                list.RemoveAt(i);
                kept--;
            }
        }
    }

    /// <summary>Cf_chito_rnd: which arena and where on it the fight stands.</summary>
    public int? ChooseArena(PluginSet plugins, IRandom random)
    {
        // Null when there is no terrain, its record is absent, or it lists no arenas.
        IReadOnlyList<ArenaRange>? ranges =
            Terrain is int t ? TerrainRecord.Find(plugins, t)?.Arenas : null;
        if (ranges is not { Count: > 0 })
            return null;
        // With two or more ranges, any roll other than 1 on a d2 takes the second. Ranges past the
        // second are never chosen.
        ArenaRange choice = ranges.Count > 1 && random.RollD(1, 2) != 1 ? ranges[1] : ranges[0];
        return random.Range(choice.Min, choice.Max);
    }
}
