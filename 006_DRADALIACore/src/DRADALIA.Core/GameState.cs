using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core;

public sealed class GameState : IScriptWorld
{
    /// <summary>
    /// Alaron in the stock plugin.
    /// </summary>
    public static readonly RecordId Alaron = RecordId.Hex("entity", 575);

    private readonly List<string> _problems = [];

    public const uint TurnTime = 600;

    private readonly FrameGate _effectFrame = new(2);
    private readonly CharacterSaves _saves;

    private GameState(PluginSet plugins)
    {
        Plugins = plugins;
        Rules = CharacterRules.From(plugins);
        Items = ItemCatalog.From(plugins);
        Flags = FlagNetwork.Load(plugins);
        StateFlagsRecord = plugins.Singleton<StateFlagsRecord>();
        StateFlags = new(Flags, StateFlagsRecord);
        Party = new(Items, Flags);
        _saves = new(plugins, Rules, Items, Flags, _problems);
        Minimaps = new(plugins);
        _problems.AddRange(Rules.Magic.Problems);
        Weather = new(plugins.Singleton<WeatherRecord>());
    }

    public PluginSet Plugins { get; }
    public CharacterRules Rules { get; }
    public ItemCatalog Items { get; }
    public FlagNetwork Flags { get; }
    public StateFlagsRecord StateFlagsRecord { get; }

    /// <summary>
    /// Read fresh from the plugins each time.
    /// </summary>
    public CampingRecord Camping => Plugins.Singleton<CampingRecord>();

    /// <summary>
    /// Read fresh, the same as <see cref="Camping"/>.
    /// </summary>
    public SoundsRecord Sounds => Plugins.Singleton<SoundsRecord>();

    /// <summary>
    /// Progenitor's shared-flag namespace, mirrored. A quest the stock plugin
    /// doesn't write here is a gap in the plugin, not in the engine.
    /// </summary>
    public StateFlags StateFlags { get; }
    public Weather Weather { get; }

    public uint PlayTime { get; set; }

    /// <summary>
    /// Ticks counted since this state was made; unlike the play time, not
    /// saved.
    /// </summary>
    public long Ticker { get; private set; }

    public void CountTick()
    {
        PlayTime++;
        Ticker++;
    }

    public Party Party { get; }

    /// <summary>
    /// Which of the world's pixels have been seen.
    /// </summary>
    public MinimapSeen Minimaps { get; }
    public GameClock Clock { get; } = GameClock.NewGame();
    public MapObjectMemory Memory { get; } = new();
    public RandomStreams Random { get; } = new();

    /// <summary>
    /// Where the party is, or null for a game that was never started.
    /// </summary>
    public SavePlace? Place { get; set; }

    public bool StartsAsNewGame => Place is null;

    /// <summary>What the save screen's list said before it was loaded.</summary>
    public string? Label { get; set; }

    /// <summary>
    /// Quests whose scripts asked for flags no plugin declares: the
    /// difference between content missing and the engine broken. Empty in a
    /// whole game.
    /// </summary>
    public IReadOnlyList<string> Problems => _problems;

    public static GameState NewGame(PluginSet plugins)
    {
        var game = new GameState(plugins) { Label = "New game" };
        game.Weather.NewGame(game.Clock, game.Terrain(0), game.Random.World, game.Random.Cosmetic);
        game.WriteStateFlags();
        var fresh = plugins.Singleton<NewGameRecord>();
        var leader = game.Recruit(fresh.Leader);
        if (leader is not null)
            game.Party.Add(leader);
        game.Party.Gold = fresh.Gold;
        return game;
    }

    /// <summary>
    /// A save game ready to begin from, with the problems found in it.
    /// </summary>
    public static GameState Load(PluginSet plugins, SaveGame save)
    {
        var game = new GameState(plugins) { Label = save.Label, Place = save.Place, PlayTime = save.PlayTime };
        game.CheckPlugins(save.Plugins);

        var before = new HashSet<int>([1]);
        foreach (var id in save.Flags)
        {
            if (game.Flags.TryHandle(id, out var handle) && !game.Flags.IsDerived(handle))
                before.Add(handle);
            else
                game._problems.Add($"{id} isn't a plain flag any plugin has.");
        }

        var newJournalEntry = game.Flags.Handle(game.StateFlagsRecord.NewJournalEntry);
        foreach (var id in save.Journal.Where(e => !game.Flags.HasJournalEntry(e)))
            game._problems.Add($"{id} isn't a journal entry any flag adds.");
        game.Flags.Restore(h => h != newJournalEntry && before.Contains(h), save.Journal);
        game.Flags.Set(newJournalEntry, false);

        game.Clock.Time = save.Time % 1741824000u;
        game.StateFlags.SetTime(game.Clock);
        game._saves.Load(game.Party, save.Party);

        foreach (var saved in save.Memories)
        {
            if (Enum.TryParse<MemoryKind>(saved.Kind, out var kind))
                game.Memory.Remember(new(saved.MapObject, kind, saved.Skill ?? 0), saved.Value, saved.Lifetime);
            else
                game._problems.Add($"{saved.MapObject} remembers {saved.Kind}, which isn't a kind of memory.");
        }

        game.Minimaps.Load(save.Minimaps, game._problems);

        game.Weather.PartOfDay = game.Clock.Date.PartOfDay;
        if (save.Weather is { } nowWeather)
        {
            game.LoadWeather(game.Weather, nowWeather);
            game.WriteStateFlags();
        }
        if (save.Random is { } random)
        {
            game.Random.Combat.Seed = random.Combat;
            game.Random.Loot.Seed = random.Loot;
            game.Random.World.Seed = random.World;
            game.Random.Wander.Seed = random.Wander;
            game.Random.Cosmetic.Seed = random.Cosmetic;
            // Saves may not carry it.
            if (random.Twinkle is { } twinkle)
                game.Random.Twinkle.Seed = twinkle;
        }
        return game;
    }

    /// <summary>The save game, ready to be read back by any of these plugins.</summary>
    public SaveGame Save()
    {
        var save = new SaveGame
        {
            Label = Label,
            Plugins = Plugins.Plugins.Select(p => new SavedPlugin(p.Manifest.Id, p.Manifest.Version)).ToList(),
            PlayTime = PlayTime,
            Time = Clock.Time,
            Place = Place,
            Flags = Enumerable.Range(2, Flags.Count - 2)
                .Where(h => !Flags.IsDerived(h) && Flags.Peek(h))
                .Select(Flags.Id).ToList(),
            Journal = [.. Flags.JournalOrder],
            Party = SaveParty(),
            Memories = Memory.Entries.Select(e => new SaveMemory(e.Key.MapObject, e.Key.Kind.ToString(),
                e.Value, e.Lifetime) { Skill = e.Key.Kind == MemoryKind.SkillCheck ? e.Key.Skill : null }).ToList(),
            Random = new(Random.Combat.Seed, Random.Loot.Seed, Random.World.Seed,
                Random.Wander.Seed, Random.Cosmetic.Seed) { Twinkle = Random.Twinkle.Seed },
            Minimaps = Minimaps.Save(),
            Weather = new(Weather.Kind.ToString(), Weather.Precipitation.ToString(),
                Weather.Intensity, Weather.Fog, Weather.Storm, Weather.Wind,
                Weather.Falling.ToString(), Weather.FallIntensity, Weather.FogTime),
        };
        return save;
    }

    private void LoadWeather(Weather weather, SaveWeather saved)
    {
        weather.Kind = Parse<WeatherKind>(saved.Kind, "kind of weather");
        weather.Precipitation = Parse<Precipitation>(saved.Precipitation, "precipitation");
        weather.Falling = Parse<Precipitation>(saved.Falling, "precipitation");
        weather.Intensity = saved.Intensity;
        weather.Fog = saved.Fog;
        weather.Storm = saved.Storm;
        weather.Wind = saved.Wind;
        weather.FallIntensity = saved.FallIntensity;
        weather.FogTime = saved.FogTime;
        weather.ResumeDrawing();
    }

    private T Parse<T>(string text, string what) where T : struct, Enum
    {
        if (Enum.TryParse<T>(text, out var value))
            return value;
        _problems.Add($"The weather's {text} isn't a {what}.");
        return default;
    }

    /// <summary>The party at this instant, whether it's a place being left or one being saved.</summary>
    public SaveParty SaveParty() => CharacterSaves.Save(Party);

    public void LoadParty(SaveParty saved)
    {
        Party.Clear();
        _saves.Load(Party, saved);
    }

    /// <summary>
    /// What the party carries, duplicated on a scratch one. The land-effect
    /// probe's: what a quest that checks a skill would see, taken against
    /// the party as it actually is.
    /// </summary>
    public Party CopyParty()
    {
        var copy = new Party(Items, null);
        var saves = new CharacterSaves(Plugins, Rules, Items, Flags, []);
        saves.Load(copy, SaveParty());
        return copy;
    }

    /// <summary>
    /// Time and world effects per step: the clock once, the members' effects
    /// once, the weather every step.
    /// </summary>
    public void PassTime(int ticks)
    {
        Clock.Step(ticks);
        var effect = _effectFrame.Tick(ticks) > 0;
        foreach (var member in Party.Members)
            member.AgeEffects(ticks, effect, Clock.Date.PartOfDay, Random.Combat);
        for (int i = 0; i < ticks; i++)
            Weather.Tick(Clock.Date.PartOfDay, Clock.Date.Season, Terrain(Weather.Terrain), Random.World, Random.Cosmetic);
        WriteStateFlags();
    }

    public void EnterTerrain(int terrain)
    {
        Weather.SetTerrain(terrain);
        Weather.Frame(Clock.Date.PartOfDay, Clock.Date.Season, Terrain(terrain), Random.World, Random.Cosmetic);
        WriteStateFlags();
        this.StateFlags.SetTerrain(terrain);
    }

    public TerrainRecord? Terrain(int? terrain) =>
        terrain is { } n ? TerrainRecord.Find(Plugins, n) : null;

    /// <summary>
    /// Writes the time-of-day and precipitation bits into the state flags.
    /// </summary>
    private void WriteStateFlags()
    {
        this.StateFlags.SetTime(Clock);
        this.StateFlags.SetRain((byte)Weather.Precipitation);
    }

    /// <summary>
    /// Moves the clock on by whole hours and redraws the weather for the new
    /// time.
    /// </summary>
    public void Lapse(int hours)
    {
        Clock.Time = (uint)((ulong)((long)Clock.Time + hours * 216000L) % 1741824000ul);
        Weather.Frame(Clock.Date.PartOfDay, Clock.Date.Season, Terrain(Weather.Terrain), Random.World, Random.Cosmetic);
        WriteStateFlags();
    }

    public void AdvanceTurn()
    {
        Clock.Time = (uint)((Clock.Time + (ulong)TurnTime) % 1741824000ul);
        Weather.Frame(Clock.Date.PartOfDay, Clock.Date.Season, Terrain(Weather.Terrain), Random.World, Random.Cosmetic);
        WriteStateFlags();
    }

    /// <summary>
    /// A fresh character from the plugin's record, or null where there is
    /// none.
    /// </summary>
    public Character? Recruit(RecordId entity)
    {
        var record = Plugins.TryGet<EntityRecord>(entity);
        return record is null ? null
            : Character.Create(record, Rules, Plugins.Get<SpellRecord>, Flags.IsSet, Items);
    }

    public static SaveCharacter SaveCharacter(Character member) => CharacterSaves.Save(member);

    public static IReadOnlyList<LearnedSpell> SpellOrder(IEnumerable<LearnedSpell> spells,
        MagicSchool school, bool alaron) =>
        CharacterSaves.SpellOrder(spells, school, alaron);

    private void CheckPlugins(IReadOnlyList<SavedPlugin> saved)
    {
        var installed = Plugins.Plugins.ToDictionary(p => p.Manifest.Id, p => p.Manifest.Version);
        foreach (var plugin in saved)
            if (!installed.TryGetValue(plugin.Id, out var version))
                _problems.Add($"It was saved with {plugin.Id}, which isn't installed.");
            else if (version != plugin.Version)
                _problems.Add($"It was saved with {plugin.Id} {plugin.Version}; {version} is installed.");
    }

    public ScriptRunner RunScript(DialogueRecord script, IScriptHost host, ScriptStart? start = null,
        IScriptWorld? world = null) =>
        new(script, Flags, world ?? this, host, Random.World, id => Plugins.TryGet<DialogueRecord>(id),
               start, StateFlagsRecord.RandomSkillChecks);

    // The shell's world: the party, the flags, the coin.
    bool IScriptWorld.InParty(RecordId entity) => Party.Contains(entity);
    bool IScriptWorld.HasItem(RecordId item) => Party.HasItem(item);
    int IScriptWorld.SkillCheck(int skill, IRandom random) => Party.SkillCheck((Skill)skill, random);
    // The best and the worst, which a script asks apart; a stat past the quest's room reads zero.
    int IScriptWorld.BestStat(int stat) => IsStat(stat) ? Party.BestStat((Stat)stat) : 0;
    int IScriptWorld.WorstStat(int stat) => IsStat(stat) ? Party.WorstStat((Stat)stat) : 0;
    int IScriptWorld.MemberStat(RecordId? member, int stat) =>
        member is { } who && IsStat(stat) ? Party.MemberStat(who, (Stat)stat) : 0;
    int IScriptWorld.PartySize => Party.Count;
    string? IScriptWorld.PlayerName => Party.Members.FirstOrDefault()?.Name;
    uint IScriptWorld.Gold { get => Party.Gold; set => Party.Gold = value; }

    void IScriptWorld.AddItem(RecordId item)
    {
        var record = Items.TryGet(item);
        if (record is not null) Party.Inventory.Add(record, 1);
    }

    bool IScriptWorld.TakeItem(RecordId item) => Party.TakeItem(item);
    bool IScriptWorld.AddMember(RecordId entity) => AddMember(entity);
    void IScriptWorld.RemoveMember(RecordId entity) => RemoveMember(entity);

    /// <summary>
    /// Returns false for a full party or an entity with no record.
    /// A member who was here before keeps the saved character, not the
    /// record's fresh one.
    /// </summary>
    public bool AddMember(RecordId entity)
    {
        if (Party.Count == 4)
            return false;
        if (!Party.Contains(entity))
        {
            if (Recruit(entity) is not { } fresh)
                return false;
            if (Party.TakeKept(entity) is { } kept && _saves.Load(kept, false) is { } member)
            {
                // The record's spares join the saved character's.
                member.Spares.AddRange(fresh.Spares);
                fresh = member;
            }
            Party.Add(fresh);
        }
        WriteMemberFlags(entity, joined: true);
        return true;
    }

    public void RemoveMember(RecordId entity)
    {
        var member = Party.Get(entity);
        if (member is null)
            return;
        Party.Strip(member);
        // Held between camps only if the record says so.
        if (Plugins.TryGet<EntityRecord>(entity)?.Member is { Kept: true })
            Party.Keep(SaveCharacter(member) with { Potions = [] });
        WriteMemberFlags(entity, joined: false);
        Party.Remove(entity);
    }

    /// <summary>
    /// Writes each member's died flag from whether that member is dead.
    /// </summary>
    public void WriteDeathFlags()
    {
        foreach (var member in Party.Members)
            if (Plugins.TryGet<EntityRecord>(member.Entity)?.Member is { } flags)
                Flags.TrySet(flags.Died, member.IsDead);
    }

    /// <summary>The epilogue's gone-noncombatants, taken away after their lines.</summary>
    public void BringOutYourDead()
    {
        WriteDeathFlags();
        foreach (var member in Party.Members.Where(m => m.IsDead).ToList())
        {
            Party.TakeKept(member.Entity);
            Party.Strip(member);
            Party.Remove(member.Entity);
        }
    }

    /// <summary>
    /// The next morning: the clock moves to six hours into the next day and
    /// the weather is redrawn for it.
    /// </summary>
    public void WakeNextMorning()
    {
        Clock.Time = (uint)((Clock.Time - Clock.Time % 5184000u + 5184000u + 1296000ul) % 1741824000ul);
        Weather.Frame(Clock.Date.PartOfDay, Clock.Date.Season, Terrain(Weather.Terrain), Random.World, Random.Cosmetic);
        WriteStateFlags();
    }

    private void WriteMemberFlags(RecordId entity, bool joined)
    {
        if (Plugins.TryGet<EntityRecord>(entity)?.Member is not { } member)
            return;
        Flags.TrySet(member.Joined, joined);
        if (member.Left is { } left)
            Flags.TrySet(left, !joined);
    }

    bool IScriptWorld.AddExp(RecordId member, int amount)
    {
        var who = Party.Get(member);
        if (who is null)
            return false;
        who.AddExp(amount);
        return true;
    }


    /// <summary>scmd_CampHealTeam through the party's own healing.</summary>
    void IScriptWorld.CampHeal() => Party.CampHeal(1, Camping.EffectTicks, Random.Combat);

    bool IScriptWorld.TryRecall(Memory memory, out int value) => Memory.TryRecall(memory, out value);

    void IScriptWorld.Remember(Memory memory, int value) => Memory.Remember(memory, value, 10);

    private static bool IsStat(int stat) => stat is >= 0 and <= 6;
}
