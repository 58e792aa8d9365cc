/*
 * Turns weapon, armor and general item records into one Item shape, gathers them into a catalog
 * keyed by record id, and wraps an Item in an ItemInstance that carries its own price, battery and
 * charges. Each From factory fills exactly one of Weapon, Armor or Gear, and the derived stats
 * read whichever one is set. ItemCatalog.From pulls the three record lists and the inventory rules
 * from a plugin set, then builds every Item through those factories.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Items;

public sealed class Item
{
    internal static readonly RecordId StaminaStat = Characters.StatId.Record(Characters.Stat.Stamina);

    private Item(RecordId id, string name, RecordId icon, int price,
        ItemKind kind, GearBonuses? bonuses, ItemTraits? traits)
    {
        Id = id;
        Name = name;
        Icon = icon;
        Price = price;
        Kind = kind;
        // Missing bonuses or traits become empty values, so BatteryCapacity and other readers can
        // use Bonuses and Traits without null checks.
        Bonuses = bonuses ?? new GearBonuses(default, null, null, null, null, null);
        Traits = traits ?? new ItemTraits(false, false);
    }

    public RecordId Id { get; }
    public string Name { get; }
    public RecordId Icon { get; }
    public int Price { get; }
    public ItemKind Kind { get; }
    public GearBonuses Bonuses { get; }
    public ItemTraits Traits { get; }

    public WeaponRecord? Weapon { get; private init; }
    public ArmorRecord? Armor { get; private init; }
    public ItemRecord? Gear { get; private init; }

    public KeyItemFlags? KeyItem => Gear?.KeyItem;

    /// <summary>
    /// Armor's protection wins over Gear's, and an item built from a weapon record falls through to
    /// 0.
    /// </summary>
    public int Protection => Armor?.Protection ?? Gear?.Protection ?? 0;
    public int Damage => Gear?.Damage ?? 0;
    public int RequiredStrength => Weapon?.RequiredStrength ?? Gear?.RequiredStrength ?? 0;
    public int RequiredIntelligence => Gear?.RequiredIntelligence ?? 0;
    /// <summary>
    /// Only a stat bonus on stamina counts as battery capacity; any other bonus, or none, gives
    /// null, so a new ItemInstance then starts with no battery.
    /// </summary>
    public int? BatteryCapacity => Bonuses.Stat is { Stat: var s } && s == StaminaStat
        ? Bonuses.Stat.Amount : null;

    public bool IsGear => Kind is ItemKind.Helmet
        or ItemKind.Boots or ItemKind.Gloves or ItemKind.Belt
        or ItemKind.Cloak or ItemKind.Ring or ItemKind.Amulet;

    public static Item From(WeaponRecord w)
        => new(w.Id, w.Name, w.Icon, w.Price, ItemKind.Weapon, w.Bonuses, w.Traits) { Weapon = w };

    /// <summary>
    /// A shield-slot armor record becomes ItemKind.Shield, and any other slot becomes
    /// ItemKind.Armor.
    /// </summary>
    public static Item From(ArmorRecord a)
        => new(a.Id, a.Name, a.Icon, a.Price,
            a.Slot == ArmorSlot.Shield ? ItemKind.Shield : ItemKind.Armor, a.Bonuses, a.Traits)
        { Armor = a };

    public static Item From(ItemRecord i)
        => new(i.Id, i.Name, i.Icon, i.Price, i.Kind, i.Bonuses, i.Traits) { Gear = i };

    public override string ToString() => Name;
}

public sealed class ItemCatalog
{
    private readonly Dictionary<RecordId, Item> _items;

    public ItemCatalog(IEnumerable<WeaponRecord> weapons,
        IEnumerable<ArmorRecord> armor, IEnumerable<ItemRecord> items,
        InventoryRecord rules)
    {
        // ToDictionary throws if two records of any kind share an id, so ids must be unique across
        // weapons, armor and items together.
        _items = weapons.Select(Item.From).Concat(armor.Select(Item.From))
            .Concat(items.Select(Item.From))
            .ToDictionary(i => i.Id);
        Rules = rules;
    }

    public InventoryRecord Rules { get; }
    public IEnumerable<Item> All => _items.Values;
    /// <summary>
    /// The indexer throws on an unknown id, while TryGet returns null instead.
    /// </summary>
    public Item this[RecordId id] => _items.TryGetValue(id, out var i)
        ? i : throw new KeyNotFoundException($"No item {id}.");
    public Item? TryGet(RecordId id) => _items.GetValueOrDefault(id);

    public static ItemCatalog From(PluginSet plugins)
        => new(plugins.All<WeaponRecord>("weapon"), plugins.All<ArmorRecord>("armor"),
            plugins.All<ItemRecord>("item"), plugins.Singleton<InventoryRecord>());
}

public sealed class ItemInstance
{
    public ItemInstance(Item item)
    {
        Item = item;
        Price = item.Price;
        Battery = item.BatteryCapacity;
        Charges = item.Bonuses.Spell?.Charges;
    }

    public Item Item { get; }
    public int Price { get; set; }
    public int? Battery { get; set; }
    public int? Charges { get; set; }

    public RecordId Id => Item.Id;

    /// <summary>
    /// Copy rebuilds from the Item, then overwrites the seeded price, battery and charges with this
    /// instance's current values.
    /// </summary>
    public ItemInstance Copy()
        => new(Item) { Price = Price, Battery = Battery, Charges = Charges };

    /// <summary>Takes over another instance's state: its price, its battery and its charges.</summary>
    public void TakeStateOf(ItemInstance other) => (Price, Battery, Charges) = (other.Price, other.Battery, other.Charges);

    public override string ToString() => Item.Name;
}
