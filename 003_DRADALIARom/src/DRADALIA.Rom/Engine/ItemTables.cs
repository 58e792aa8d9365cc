/*
 * Reads the ROM's item code tables into one immutable record. Potion and armour recipes are
 * fixed-width byte records, and the five menu icon lists sit back to back, each followed by its
 * count. Three tables are plain id lists, and two parallel tables map ids to models up to a
 * sentinel id. Read drives everything, and its local Next moves one shared offset through the icon
 * table, so the five Next calls must keep their order. Shield models are fixed in code rather than
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRADALIA.Rom;
using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// Everything the item dialog searches, drawn from the ROM: the potion prices,
/// the known potion and armour recipes, and the icons that decorate each
/// category.
public sealed record ItemTables(
    IReadOnlyList<int> PotionPrices,
    IReadOnlyList<PotionRecipe> PotionRecipes,
    IReadOnlyList<ArmorRecipe> ArmorRecipes,
    IReadOnlyDictionary<ItemId, ushort> ItemIcons,
    IReadOnlyList<ushort> SkillIcons,
    IReadOnlyList<ushort> AspectIcons,
    IReadOnlyList<ushort> SchoolIcons,
    IReadOnlyList<ushort> SpellSymbolIcons,
    IReadOnlyList<ItemId> ReservedItems,
    IReadOnlyList<ItemId> KeyEquipment,
    IReadOnlyList<ItemId> MustTakeItems,
    IReadOnlyDictionary<int, ushort> WeaponModels,
    IReadOnlyDictionary<int, ushort> ItemModels)
{
    /// The icon for anything the code doesn't know about.
    public const ushort DefaultIcon = 0x35DC;

    public const ushort PotionIcon = 0x35E5;

    /// How many potions have a price.
    public const int PotionCount = 17;

    public static ItemTables Read(RomImage rom)
    {
        byte[] prices = rom.Table(CodeTable.PotionPrices).ToArray();
        // Each price is a 16-bit value at byte i*2, so price 3 is read from bytes 6 and 7 and the
        // table must hold at least 34 bytes.
        List<int> potionPrices = Enumerable.Range(0, PotionCount)
            .Select(i => (int)Be.U16(prices, i * 2)).ToList();

        var potionRecipes = new List<PotionRecipe>();
        ReadOnlySpan<byte> potions = rom.Table(CodeTable.PotionRecipes);
        // Each potion recipe is seven single bytes, and a trailing piece shorter than seven bytes
        // is ignored.
        for (int o = 0; o + 7 <= potions.Length; o += 7)
            potionRecipes.Add(new PotionRecipe(
                potions[o], potions[o + 1], potions[o + 2], potions[o + 3],
                potions[o + 4], potions[o + 5], potions[o + 6]));

        ReadOnlySpan<byte> armorBytes = rom.Table(CodeTable.ArmorRecipes);
        var armor = new List<ArmorRecipe>();
        // Armour records are six bytes wide, but only the first five are read: one 16-bit value
        // and three bytes.
        for (int o = 0; o + 6 <= armorBytes.Length; o += 6)
            armor.Add(new ArmorRecipe(Be.U16(armorBytes, o), armorBytes[o + 2], armorBytes[o + 3], armorBytes[o + 4]));

        byte[] icons = rom.Table(CodeTable.MenuIcons).ToArray();
        int at = 0;
        // Tries count = 1, 2, … until the 32-bit word just past count four-byte entries equals
        // count. With two entries at offset 0, the word at byte 12 must be 2. It then moves at
        // past the entries and the count, so an empty list is never matched.
        List<(ushort, ushort)> Next()
        {
            var list = new List<(ushort, ushort)>();
            for (int count = 1; at + count * 4 + 4 <= icons.Length; count++)
                if (Be.U32(icons, at + count * 4) == (uint)count)
                {
                    for (int n = 0; n < count; n++)
                        list.Add((Be.U16(icons, at + n * 4), Be.U16(icons, at + n * 4 + 2)));
                    at += count * 4 + 4;
                    return list;
                }
            throw new InvalidDataException("A menu icon list has no count after it.");
        }

        var itemPairs = Next();
        var skills = Next();
        var aspects = Next();
        var schools = Next();
        var symbols = Next();

        // ToDictionary throws if two item icon entries share an id. Weapon ids are one byte and
        // end at 255, while item ids are two bytes and end at 0xFFFF.
        return new ItemTables(potionPrices, potionRecipes, armor,
            itemPairs.ToDictionary(item => new ItemId(item.Item1), item => item.Item2),
            IconList(skills), IconList(aspects), IconList(schools), IconList(symbols),
            Ids(rom, CodeTable.ReservedItems), Ids(rom, CodeTable.KeyEquipment),
            Ids(rom, CodeTable.MustTakeItems),
            Models(rom, CodeTable.WeaponsWithModels, CodeTable.WeaponModels, 1, 255),
            Models(rom, CodeTable.ItemsWithModels, CodeTable.ItemModels, 2, 0xFFFF));
    }

    /// A list of item ids and the image each one shows, ended by an id with
    /// nothing against it.
    static Dictionary<int, ushort> Models(RomImage rom, CodeTable positionsTable, CodeTable modelsTable, int width, int end)
    {
        byte[] positions = rom.Table(positionsTable).ToArray();
        byte[] images = rom.Table(modelsTable).ToArray();
        var models = new Dictionary<int, ushort>();
        // Id i is read at i*width, but its image is always read at i*2 in the models table. The
        // sentinel itself is not stored, and a repeated id makes Add throw.
        for (int i = 0; (i + 1) * width <= positions.Length; i++)
        {
            ushort id = width == 1 ? positions[i] : Be.U16(positions, i * 2);
            if (id == end) return models;
            models.Add(id, Be.U16(images, i * 2));
        }
        throw new InvalidDataException($"The {positionsTable} list has no terminator.");
    }

    /// <summary>
    /// Turns every 16-bit value from the table into an ItemId, in table order.
    /// </summary>
    static List<ItemId> Ids(RomImage rom, CodeTable table) =>
        Be.U16s(rom.Table(table)).Select(id => new ItemId(id)).ToList();

    /// The shields, which keep their own list of what each one looks like.
    public static readonly IReadOnlyDictionary<int, ushort> ShieldModels = new Dictionary<int, ushort>
    {
        [51] = 0x351B,
        [52] = 0x351D,
        [53] = 0x353C,
        [54] = 0x3540,
        [55] = 0x3542,
        [56] = 0x3526,
        [57] = 0x3521,
        [58] = 0x3534,
        [59] = 0x3532,
        [60] = 0x352F,
        [61] = 0x353A,
        [62] = 0x3528,
        [63] = 0x351F,
        [64] = 0x353E,
        [65] = 0x3537,
        [66] = 0x352A,
        [67] = 0x3523,
    };

    /// <summary>
    /// Keys must run 0, 1, 2, … in order, so after dropping them the icon's list index equals its
    /// key.
    /// </summary>
    static List<ushort> IconList(List<(ushort, ushort)> list) =>
        list.Select((e, i) =>
        {
            if (e.Item1 != i) throw new InvalidDataException($"Icon list key {e.Item1} isn't at {i}.");
            return e.Item2;
        }).ToList();

}
