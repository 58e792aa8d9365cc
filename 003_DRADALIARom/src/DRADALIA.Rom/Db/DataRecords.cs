namespace DRADALIA.Rom.Db;

using DRADALIA.Plugins.Records;

/// <summary>One ROM shop's inventory slot: the item, its price multiplier, and two unknown bytes.</summary>
public readonly record struct RomShopStock(ItemId Item, byte Unk0, byte PriceMultiplier, byte Unk2);

/// <summary>A ROM shop: a shopkeeper, 20 stock slots, and 3 extra stock ids.</summary>
public sealed record RomShopRecord(
    ItemId Shopkeeper,
    IReadOnlyList<RomShopStock> Stock,
    IReadOnlyList<ItemId> ExtraStock)
{
    /// <summary>The on-disk record size in bytes.</summary>
    public const int Size = 108;

    internal static RomShopRecord Read(ref RecordReader r)
    {
        var shopkeeper = r.Id();
        var stock = new RomShopStock[20];
        for (var i = 0; i < stock.Length; i++)
        {
            stock[i] = new RomShopStock(r.Id(), r.U8(), r.U8(), r.U8());
        }

        return new RomShopRecord(shopkeeper, stock, r.Ids(3));
    }
}

/// <summary>One spell: identity, casting data, and reagent.</summary>
public sealed record RomSpellRecord(
    ItemId Id,
    string Name,
    MagicSchool School,
    byte Damage,
    byte StaminaCost,
    SpellTargetCount TargetCount,
    SpellTargetType TargetType,
    byte Unk1E,
    byte WizardRequired,
    byte Special,
    byte Range,
    Reagent Reagent,
    byte ExpModifier)
{
    /// <summary>The on-disk record size in bytes.</summary>
    public const int Size = 36;

    internal static RomSpellRecord Read(ref RecordReader r)
    {
        var name = r.Name(23);
        return new RomSpellRecord(
            r.Id(),
            name,
            (MagicSchool)r.U8(),
            r.U8(),
            r.U8(),
            (SpellTargetCount)r.U8(),
            (SpellTargetType)r.U8(),
            r.U8(),
            r.U8(),
            r.U8(),
            r.U8(),
            (Reagent)r.U8(),
            r.U8());
    }
}
