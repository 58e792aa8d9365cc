using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Db;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Quests;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

/// <summary>
/// Builds the item family: weapons, armor, gear, potions, recipes, the starting inventory,
/// shops and the loot tables. Descriptions come from the engine's menu tables.
/// </summary>
internal static class ItemImporter
{
    /// <summary>The archmage's staff, by weapon position.</summary>
    internal const int ArchmageStaffPosition = 66;
    /// <summary>The cyclops's club, by weapon position.</summary>
    internal const int CyclopsClubPosition = 32;
    /// <summary>Niesen's museum, by entity position — the entity the archmage's staff goes to.</summary>
    internal const int NiesenDbPosition = 162;

    /// <summary>
    /// These are gear row positions, not weapon positions, even though 32 matches the cyclops's
    /// club.
    /// </summary>
    internal const int SpicePosition = 30;
    internal const int HerbPosition = 31;
    internal const int GemstonePosition = 32;

    /// <summary>
    /// A weapon's range is scaled by this value over 3, so 5 means five thirds of the stored range.
    /// </summary>
    private const int RangeTimesThree = 5;

    /// <summary>
    /// A stored resist amount of 3 becomes 0.75.
    /// </summary>
    private const float ResistanceStep = 0.25f;

    private const int StackLimit = 99;

    private const int GeneralSlots = 128;

    private const float MerchantStep = 0.05f;

    private const float SellShare = 0.5f;

    private const int FirstPotionFlag = 3612;

    /// <summary>
    /// These skill numbers become the "skill" ids that BuildRecipes gives its recipes.
    /// </summary>
    private const int Alchemist = 0;
    private const int Mechanic = 4;

    internal static readonly ItemId AspectPotion = ItemId.Of(DbType.Potion, 11);
    internal static readonly ItemId HealingPotion = ItemId.Of(DbType.Potion, 4);

    /// <summary>Shop price multipliers, by a stock entry's multiplier index.</summary>
    internal static readonly float[] PriceMultipliers =
        [ .5f, .75f, 1.0f, 1.25f, 1.5f, 2.0f, 3.0f, 5.0f ];

    /// <summary>
    /// Builds the item family and writes it, together with the loot tables, shops, recipes and
    /// the starting inventory.
    /// </summary>
    public static void Import(ImportContext ctx)
    {
        var db = ctx.Db;
        ctx.Report("Items");
        // When Menus is null, the items are written without descriptions.
        var (weapons, armor, items) = BuildItems(db, ctx.Items, ctx.Engine, ctx.Menus);
        ctx.WriteRecords("weapons.json", BodySoundImporter.WithSounds(db, ctx.BodySounds, weapons));
        ctx.WriteRecords("armor.json", armor);
        ctx.WriteRecords("items.json", MagicImporter.WithPotionVisuals(items, ctx.SpellVisuals, ctx.Archive));
        ctx.WriteRecords("loot.json", BuildLoot(db));
        ctx.WriteRecords("shops.json", BuildShops(db));
        ctx.WriteRecords("recipes.json", BuildRecipes(db, ctx.Items));
        ctx.WriteRecords("inventory.json", new[] { BuildInventory(db, ctx.Menus) });
    }

    /// <summary>
    /// Builds the item family (weapons, armour, other gear, potions) from an opened database,
    /// each with its icon, its list price, its model and any fixed bonuses.
    /// </summary>
    public static (List<WeaponRecord> Weapons, List<ArmorRecord> Armor, List<ItemRecord> Items) BuildItems(GameDb db, ItemTables tables, EngineTables engine, MenuTables? menu = null)
    {
        // Key items count as reserved as well as being listed as key items. The hash sets ignore
        // duplicates across the three sources.
        var reserved = tables.ReservedItems.Concat(tables.KeyEquipment)
            .Concat(engine.KeyItems.Select(k => k.Item)).ToHashSet();
        var mustTake = tables.MustTakeItems.ToHashSet();
        // ToDictionary throws if the engine lists the same key item twice, so each item may appear
        // only once.
        var keyItems = engine.KeyItems.ToDictionary(k => k.Item);

        // Returns null unless the item is reserved or must be taken, so ordinary items carry no
        // traits at all.
        ItemTraits? Traits(ItemId id) =>
            reserved.Contains(id) || mustTake.Contains(id)
                ? new(reserved.Contains(id), mustTake.Contains(id))
                : null;

        // An item without an icon of its own shows the default one.
        RecordId Icon(ItemId id) => Image(tables.ItemIcons.TryGetValue(id, out var icon) ? icon : 13788);

        // This staff is compared by id, so exactly one weapon record gets its flag set.
        var staff = db.Weapons[ArchmageStaffPosition].Id;

        // Multiplying before dividing keeps the integer scaling exact to the floor, and the result
        // is capped to fit a byte. For example, range 30 gives 30 * 5 / 3 = 50, and range 200
        // gives 333, which is capped to 255.
        var weapons = db.Weapons.Select((w, i) => new WeaponRecord(DbRecordIds.Required(w.Id), w.Name, Icon(w.Id), w.Price,
            w.Class, w.RequiredStrength, w.Hit, w.Damage, Math.Min(w.Range * RangeTimesThree / 3, 0xFF), w.Animation, w.ExpModifier, w.DamageType, Bonuses(w.Bonuses, w.SpellLevel), Traits(w.Id), w.Id == staff,
            Model(tables.WeaponModels, i)));
        // Shield models are looked up by the armor row's position over all armor rows, not by
        // position among shields only.
        var shieldModels = ItemTables.ShieldModels;
        // Shields are armor: one record family, the slot tells them apart.
        var armor = db.Armor.Select((a, i) => new ArmorRecord(DbRecordIds.Required(a.Id), a.Name, Icon(a.Id), a.Price,
            a.Slot == 0 ? ArmorSlot.Body : ArmorSlot.Shield, a.Defense, a.Protection, a.Dexterity, a.Stealth,
            a.Unk1D, a.ExpBonus, Bonuses(a.Bonuses, a.Bonuses.SpellLevel), Traits(a.Id), Model(shieldModels, i)));
        var names = db.Strings[RomStringTable.PotionNames];
        // The index i is the gear row's position, which is the key into the item models. Potions
        // get no model.
        var items = db.Gear.Select((g, i) =>
            {
                // The comparison below relies on record equality, so a row whose six parts all
                // come out empty gets null instead of an empty bonus.
                var bonuses = Bonuses(g.Bonuses, g.Bonuses.SpellLevel);
                return new ItemRecord(DbRecordIds.Required(g.Id), g.Name, Icon(g.Id), g.Price,
                    (ItemKind)g.Id.Type, g.ExpMultiplier, g.Damage, g.Protection, g.RequiredStrength, g.RequiredIntelligence,
                    // A record with no effect carries none.
                    bonuses == new GearBonuses(0, null, null, null, null, null) ? null : bonuses, Traits(g.Id),
                    keyItems.TryGetValue(g.Id, out var key) ? new KeyItemFlags(DbRecordIds.Flag(key.Held), key.Region == 0 ? null : DbRecordIds.Flag(key.Region)) : null,
                    menu is null ? null : Description(db, RomStringTable.Items, menu.ItemDescriptions, g.Id),
                    Model(tables.ItemModels, i));
            })
            .Concat(Enumerable.Range(0, 17).Select(i =>
            {
                // Potions 0-16 are built from their positions, so the potion names and
                // PotionPrices must both hold at least 17 entries.
                var id = ItemId.Of(DbType.Potion, (byte)i);
                var (effects, duration) = MagicImporter.Potion(i);
                return new ItemRecord(DbRecordIds.Required(id), names[i], Image(13797), tables.PotionPrices[i],
                    ItemKind.Potion, 0, 0, 0, 0, 0, null, Traits(id), null,
                    menu is null ? null : Description(db, RomStringTable.PotionDetails, menu.PotionDescriptions, id), null, effects, duration, null,
                    Use: MagicImporter.PotionUse(i));
            }));

        // Ordinal key order makes the output order independent of the machine's culture.
        return (Sorted(weapons, w => w.Id), Sorted(armor, a => a.Id), Sorted(items, i => i.Id));
    }

    /// <summary>
    /// Niesen's museum carries the archmage's staff as its sole weapon.
    /// </summary>
    public static List<EntityRecord> WithSoleWeapons(GameDb db, List<EntityRecord> entities)
    {
        // An entity whose id doesn't match keeps its record unchanged. If none matches, the list
        // comes back as it was.
        var niesen = DbRecordIds.Required(db.Entities[ItemImporter.NiesenDbPosition].Id);
        var staff = DbRecordIds.Required(db.Weapons[ArchmageStaffPosition].Id);
        return entities
            .Select(e => e.Id == niesen ? e with { SoleWeapon = staff } : e)
            .ToList();
    }

    /// <summary>
    /// Each skill's own icon, by the skill's position in the icon list; a skill past its end
    /// keeps what it had.
    /// </summary>
    public static List<SkillRecord> WithIcons(ItemTables tables, List<SkillRecord> skills) =>
        skills.Select(s =>
        {
            // Skill keys must be decimal positions, because int.Parse throws on any other key.
            var position = int.Parse(s.Id.Key);
            // A skill whose position is past the end of the icon list keeps the icon it already
            // had.
            return position >= tables.SkillIcons.Count ? s : s with { Icon = ItemImporter.Image(tables.SkillIcons[position]) };
        }).ToList();

    /// <summary>
    /// The loot tables, one per database loot row.
    /// </summary>
    public static List<LootRecord> BuildLoot(GameDb db) => Sorted(db.Loot.Select(l =>
        new LootRecord(DbRecordIds.Required(l.Id), l.Name, l.GoldMin, l.GoldMax, l.ArmorChance, l.ShieldChance,
            new List<int>(l.WeaponChances.Select(c => (int)c)), l.ReagentChance, l.ReagentMin, l.ReagentMax,
            new List<LootDrop>(l.Drops.Select(d => new LootDrop(d.Item.IsNone ? null : DbRecordIds.Required(d.Item), d.Chance, d.Min, d.Max))))), l => l.Id);

    /// <summary>
    /// The shops, one per database shop row: the shopkeeper, the stocked items at their price
    /// multiplier and the extra stock at list price.
    /// </summary>
    public static List<ShopRecord> BuildShops(GameDb db) => db.Shops.Select((s, i) => new ShopRecord(
        RecordId.Decimal("shop", i), DbRecordIds.Required(s.Shopkeeper),
        new List<ShopStock>([
            ..s.Stock.Where(x => !x.Item.IsNone && x.Unk2 != 0)
                .Select(x => new ShopStock(DbRecordIds.Required(x.Item), PriceMultipliers[x.PriceMultiplier])),
            ..s.ExtraStock.Where(x => !x.IsNone).Select(x => new ShopStock(DbRecordIds.Required(x), 1.0f)),
        ]))).ToList();

    /// <summary>
    /// The potion recipes, then the armor recipes.
    /// </summary>
    public static List<RecipeRecord> BuildRecipes(GameDb db, ItemTables tables)
    {
        var (spice, herb, gemstone) = Reagents(db);
        // Reagents with a zero count are dropped, so a potion recipe can end up with fewer than
        // three ingredients.
        var potions = tables.PotionRecipes.Select(p => (Skill: Alchemist, Item: DbRecordIds.Required(ItemId.Of(DbType.Potion, (byte)p.Potion)),
            Ingredients: new List<Ingredient> { new(spice, p.Spice), new(herb, p.Herb), new(gemstone, p.Gemstone) }
                .Where(x => x.Count > 0).ToList(),
            Level: p.Alchemist, Step: p.Step, Unk5: (int?)p.Unk5));
        // An armor recipe always takes exactly one hide, which is the gear row at position a.Hide.
        var armor = tables.ArmorRecipes.Select(a => (Skill: Mechanic, Item: DbRecordIds.Required(db.Armor[a.Armor].Id),
            Ingredients: new List<Ingredient> { new(DbRecordIds.Required(db.Gear[a.Hide].Id), 1) }, Level: a.Mechanic, Step: a.Step, Unk5: (int?)null));
        // Recipe ids are numbered across the joined list. Adding or removing a potion recipe
        // therefore renumbers every armor recipe after it.
        return potions.Concat(armor).Select((r, i) => new RecipeRecord(RecordId.Decimal("recipe", i), RecordId.Decimal("skill", r.Skill),
            r.Item, r.Ingredients, r.Level, r.Step, r.Unk5)).ToList();
    }

    /// <summary>
    /// The starting inventory and its behaviour (<see cref="MenuTables.Messages"/>).
    /// </summary>
    public static InventoryRecord BuildInventory(GameDb db, MenuTables menuTables)
    {
        var messages = menuTables.Messages;
        var (spice, herb, gemstone) = Reagents(db);
        return new InventoryRecord(RecordId.Decimal("inventory", 0),
            StackLimit, GeneralSlots, spice, herb, gemstone, Image(13788),
            MerchantStep, SellShare, [DbRecordIds.Required(db.Weapons[CyclopsClubPosition].Id)],
            new List<ItemReplacement> { new(DbRecordIds.Required(AspectPotion), DbRecordIds.Required(HealingPotion)) },
            DbRecordIds.Flag(FirstPotionFlag),
            new(messages.PotionNotNow, messages.PotionNotInTrek, messages.ScrollNoSpell));
    }

    /// <summary>
    /// The three reagents, gear rows 30-32.
    /// </summary>
    private static (RecordId Spice, RecordId Herb, RecordId Gemstone) Reagents(GameDb db) =>
        (DbRecordIds.Required(db.Gear[SpicePosition].Id), DbRecordIds.Required(db.Gear[HerbPosition].Id),
            DbRecordIds.Required(db.Gear[GemstonePosition].Id));

    /// <summary>
    /// One item's description from the given string table, or null when the item has no line.
    /// </summary>
    internal static string? Description(GameDb db, RomStringTable table, IReadOnlyDictionary<ItemId, int> lines, ItemId id)
    {
        // Returns null only when the item has no line. A listed line is read from the given table
        // and unescaped.
        return lines.TryGetValue(id, out var line) ? DialogueText.Unescape(db.Strings[table][line]) : null;
    }

    private static GearBonuses Bonuses(EquipmentBonuses b, int spellLevel)
    {
        StatBonus? stat = null;
        // The value 255 means the gear raises no stat. Only stats 0-5 are accepted, and any other
        // value stops the import instead of writing an unknown id.
        if (b.Stat != 255)
        {
            if (b.Stat >= 6) throw new InvalidDataException($"Gear raises stat {b.Stat}.");
            stat = new StatBonus(RecordId.Decimal("stat", b.Stat), b.StatBonus);
        }
        return new GearBonuses(
            b.Aspect,
            stat,
            b.Skill == 255 ? null : new SkillBonus(Skill(b.Skill), b.SkillBonus),
            b.Spell.IsNone ? null : new ItemSpell(DbRecordIds.Required(b.Spell), spellLevel, b.SpellCharges),
            b.Magic.IsNone ? null : new ItemEnchantment(DbRecordIds.Required(b.Magic), b.MagicLevel),
            b.Resist == 0 ? null : new Resistance(b.Resist, b.ResistAmount * ResistanceStep));
    }

    // Skill types 12-23 are the weapon skills.
    private static RecordId Skill(int n) =>
        n < 12 ? RecordId.Decimal("skill", n)
        : n < 24 ? RecordId.Decimal("weaponskill", n - 12)
        : throw new InvalidDataException($"Gear raises skill {n}.");

    private static RecordId Scene(int borg5) => RecordId.Hex("scene", borg5);

    private static RecordId Image(int borg8) => RecordId.Hex("image", borg8);

    /// <summary>
    /// Returns null when the position has no model, so records without one carry no scene.
    /// </summary>
    internal static RecordId? Model(IReadOnlyDictionary<int, ushort> models, int position) =>
        models.TryGetValue(position, out var model) ? Scene(model) : null;

    private static List<T> Sorted<T>(IEnumerable<T> records, Func<T, RecordId> id) =>
        records.OrderBy(r => id(r).Key, StringComparer.Ordinal).ToList();
}
