using System.Text.Json.Nodes;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins;

/// <summary>What DRADALIA knows about a record type as a whole: its name, its class, and what it is keyed by.</summary>
/// <param name="Class">The record class this type reads as, or null when it has none yet.</param>
/// <param name="Singleton">The type has exactly one record, under key 0.</param>
/// <param name="Views">Other classes this type's value also reads as.</param>
public sealed record RecordTypeInfo(string Name, Type? Class, KeyKind Key, bool Singleton = false, IReadOnlyList<Type>? Views = null)
{
    /// <summary>Whether a record of this type has a value of class <paramref name="type"/> - its own class, or one viewed.</summary>
    public bool Reads(Type type) =>
        type == Class || Views?.Contains(type) == true;

    /// <summary>A singleton type's one RecordId, under key 0.</summary>
    /// <remarks>Raises for a type that has many records.</remarks>
    public RecordId SingletonId
    {
        get
        {
            // Checked before building the id, so a type with many records never hands out key 0 as
            // if it were its only record.
            if (!Singleton) throw new InvalidOperationException($"There are many {Name} records.");
            // Every singleton in Registry is Decimal-keyed, so a decimal id matches how those
            // types are keyed.
            return RecordId.Decimal(Name, 0);
        }
    }
}

/// <summary>Every record type DRADALIA knows.</summary>
public static class RecordTypes
{
    /// <summary>
    /// These strings are the registry keys. Each must appear once in Registry, and lookups match
    /// them exactly, case included.
    /// </summary>
    public const string Entity = "entity", Weapon = "weapon", Armor = "armor", Spell = "spell", Item = "item",
        DialogEntity = "dialogentity", Loot = "loot", Flag = "flag", Texture = "texture", Scene = "scene",
        Animation = "animation", Actor = "actor", Image = "image", Map = "map", Sample = "sample", Sequence = "sequence",
        Dialogue = "dialogue", Voxel = "voxel", MapSet = "mapset", Terrain = "terrain", Journal = "journal",
        StateFlags = "stateflags", WorldMap = "worldmap", Minimap = "minimap", Camping = "camping", Combat = "combat",
        Magic = "magic", Sky = "sky", Font = "font", Strings = "strings", Stat = "stat", Skill = "skill",
        WeaponSkill = "weaponskill", Progression = "progression", Shop = "shop", Recipe = "recipe",
        Inventory = "inventory", Sounds = "sounds", Weather = "weather", Emitters = "emitters", Cinematic = "cinematic",
        Credits = "credits", NewGame = "newgame", Title = "title", Trigger = "trigger",
        Explosion = "explosion";

    /// <summary>
    /// One shared array. Every Db-keyed type listed with it also reads as DbRecord through Reads,
    /// besides its own class.
    /// </summary>
    private static readonly Type[] DbViews = [typeof(DbRecord)];

    /// <summary>Every known type, in registration order.</summary>
    public static IReadOnlyList<RecordTypeInfo> Registry { get; } =
    [
        new(Entity, typeof(EntityRecord), KeyKind.Db, Views: DbViews),
        new(Weapon, typeof(WeaponRecord), KeyKind.Db, Views: DbViews),
        new(Armor, typeof(ArmorRecord), KeyKind.Db, Views: DbViews),
        new(Spell, typeof(SpellRecord), KeyKind.Db, Views: DbViews),
        new(Item, typeof(ItemRecord), KeyKind.Db, Views: DbViews),
        new(DialogEntity, typeof(DbRecord), KeyKind.Db),
        new(Loot, typeof(LootRecord), KeyKind.Db, Views: DbViews),
        new(Flag, typeof(FlagRecord), KeyKind.Decimal),
        new(Texture, null, KeyKind.Borg),
        new(Scene, null, KeyKind.Borg),
        new(Animation, null, KeyKind.Borg),
        new(Actor, typeof(ActorRecord), KeyKind.Borg),
        new(Image, null, KeyKind.Borg),
        new(Map, typeof(MapRecord), KeyKind.Borg),
        new(Sample, null, KeyKind.Borg),
        new(Sequence, typeof(SequenceRecord), KeyKind.Borg),
        new(Dialogue, typeof(DialogueRecord), KeyKind.Borg),
        new(Voxel, null, KeyKind.Nested),
        new(MapSet, typeof(MapSetRecord), KeyKind.Decimal),
        new(Terrain, typeof(TerrainRecord), KeyKind.Decimal),
        new(Sky, typeof(SkyRecord), KeyKind.Decimal, Singleton: true),
        new(Journal, typeof(JournalRecord), KeyKind.Decimal),
        new(StateFlags, typeof(StateFlagsRecord), KeyKind.Decimal, Singleton: true),
        new(WorldMap, typeof(WorldMapRecord), KeyKind.Decimal, Singleton: true),
        new(Minimap, typeof(MinimapRecord), KeyKind.Decimal),
        new(Camping, typeof(CampingRecord), KeyKind.Decimal, Singleton: true),
        new(Font, typeof(FontRecord), KeyKind.Decimal),
        new(Strings, typeof(StringsRecord), KeyKind.Decimal),
        new(Stat, typeof(StatRecord), KeyKind.Decimal),
        new(Skill, typeof(SkillRecord), KeyKind.Decimal),
        new(WeaponSkill, typeof(SkillRecord), KeyKind.Decimal),
        new(Progression, typeof(ProgressionRecord), KeyKind.Decimal, Singleton: true),
        new(Shop, typeof(ShopRecord), KeyKind.Decimal),
        new(Recipe, typeof(RecipeRecord), KeyKind.Decimal),
        new(Inventory, typeof(InventoryRecord), KeyKind.Decimal, Singleton: true),
        new(Sounds, typeof(SoundsRecord), KeyKind.Decimal, Singleton: true),
        new(Weather, typeof(WeatherRecord), KeyKind.Decimal, Singleton: true),
        new(Emitters, typeof(EmittersRecord), KeyKind.Borg),
        new(Cinematic, typeof(CinematicRecord), KeyKind.Decimal),
        new(Credits, typeof(CreditsRecord), KeyKind.Decimal, Singleton: true),
        new(NewGame, typeof(NewGameRecord), KeyKind.Decimal, Singleton: true),
        new(Title, typeof(TitleRecord), KeyKind.Decimal, Singleton: true),
        new(Combat, typeof(CombatRecord), KeyKind.Decimal, Singleton: true),
        new(Magic, typeof(MagicRecord), KeyKind.Decimal, Singleton: true),
        new(Trigger, typeof(TriggerRecord), KeyKind.Decimal),
        new(Explosion, typeof(ExplosionRecord), KeyKind.Decimal, Singleton: true),
    ];

    /// <summary>
    /// Built once from Registry with ordinal comparison, so lookups are case-sensitive: "entity" is
    /// known, "Entity" is not. A repeated name makes ToDictionary throw during static
    /// initialization, and every member of RecordTypes then fails.
    /// </summary>
    private static readonly Dictionary<string, RecordTypeInfo> ByName =
        Registry.ToDictionary(t => t.Name, StringComparer.Ordinal);

    /// <summary>Whether <paramref name="type"/> is a known record type.</summary>
    public static bool IsKnown(string type) => ByName.ContainsKey(type);

    /// <summary>Every type's name, in order.</summary>
    public static IEnumerable<string> Names => Registry.Select(t => t.Name);

    /// <summary>What DRADALIA knows about <paramref name="type"/>. Raises for a type it doesn't know.</summary>
    public static RecordTypeInfo Info(string type) =>
        ByName.GetValueOrDefault(type) ?? throw new ArgumentException($"\"{type}\" isn't a record type.", nameof(type));

    /// <summary>What DRADALIA knows about <paramref name="type"/>, or null for a type it doesn't know.</summary>
    public static RecordTypeInfo? TryInfo(string type) => ByName.GetValueOrDefault(type);

    /// <summary>The type's record class, or null where the class doesn't exist yet.</summary>
    public static Type? ClassOf(string type) => Info(type).Class;

    /// <summary>The one type whose class is <typeparamref name="T"/>.</summary>
    /// <remarks>A class two types both read as is not one type's class, so it raises and names them.</remarks>
    /// <exception cref="ArgumentException">No type reads as T, or more than one does.</exception>
    public static RecordTypeInfo Of<T>() where T : class
    {
        // Only each type's own Class counts here, never its Views. So Of<DbRecord>() gives
        // dialogentity, though entity, weapon and others also read as DbRecord. Types whose Class
        // is null never match.
        var reads = Registry.Where(t => t.Class == typeof(T)).ToList();
        // Zero matches and several matches both raise. For example, Of<SkillRecord>() names skill
        // and weaponskill, which share that class.
        if (reads.Count != 1)
            throw new ArgumentException(reads.Count == 0
                ? $"No record type reads as {typeof(T).Name}."
                : $"{typeof(T).Name} is the class of {string.Join(" and ", reads.Select(t => t.Name))}: say which.");
        return reads[0];
    }

    /// <summary>The one singleton type T reads as.</summary>
    public static RecordTypeInfo SingletonOf<T>() where T : class =>
        Registry.SingleOrDefault(t => t.Singleton && t.Class == typeof(T))
        ?? throw new ArgumentException($"No singleton record type reads as {typeof(T).Name}.");
}
