/*
 * Runs trading with a shopkeeper and with a loot pile. Shop.Open fills a stock pile from the shop
 * record, applies per-line price multipliers and computes a barter factor once, which BuyPrice,
 * SellPrice and Appraise then reuse. LootWindow moves stacks between a loot pile and the party
 * inventory under the same stack limit. Buying or looting a potion sets the first-potion flag
 * through Trade.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;

namespace DRADALIA.Core.Items;

public sealed class Shop
{
    private readonly Party _party;
    private readonly ItemCatalog _items;
    private readonly FlagNetwork? _flags;

    private Shop(ShopRecord record, ItemPile stock, float barter, Party party,
        ItemCatalog items, FlagNetwork? flags)
    {
        Record = record;
        Stock = stock;
        Barter = barter;
        _party = party;
        _items = items;
        _flags = flags;
    }

    public ShopRecord Record { get; }
    public Party Party => _party;
    public FlagNetwork? Flags => _flags;
    public ItemPile Stock { get; }
    public float Barter { get; }

    public static ShopRecord? For(IEnumerable<ShopRecord> shops, RecordId shopkeeper)
        => shops.FirstOrDefault(s => s.Shopkeeper == shopkeeper);

    public static Shop Open(ShopRecord record, EntityRecord shopkeeper, Party party,
        ItemCatalog items, FlagNetwork? flags = null)
    {
        var stock = new ItemPile(items);
        foreach (var line in record.Stock)
        {
            // Each stock line adds one unit; a line the pile rejects is skipped along with its
            // multiplier.
            if (!stock.Add(line.Item, 1)) continue;
            // The stack is looked up under the id PartyInventory.Replace returns for the item, and
            // its price is scaled then truncated to ushort: price 40 with multiplier 1.5 becomes
            // 60.
            if (line.PriceMultiplier != 1f
                && stock.Find(PartyInventory.Replace(items, items[line.Item]).Id) is { } found)
                found.Instance.Price = (ushort)(found.Instance.Price * line.PriceMultiplier);
        }
        // A shopkeeper with no merchant skill counts as 255.
        return new Shop(record, stock, BarterFactor(party, shopkeeper.Skills.Merchant ?? 255,
            items.Rules.MerchantStep), party, items, flags);
    }

    /// <summary>
    /// Picks the living member with the highest nonzero merchant skill, the last one on a tie. If
    /// that member's stamina covers 15 minus the skill, the stamina is spent and the factor is the
    /// shopkeeper's skill minus the member's, times step. Example: shopkeeper 20, member 5, step
    /// 0.01 costs 10 stamina and gives 0.15, or 0.2 without enough stamina.
    /// </summary>
    public static float BarterFactor(Party party, int shopkeeperMerchant, float step)
    {
        Character? best = null;
        var bestSkill = 0;
        foreach (var member in party.Members.Where(m => !m.IsDead))
        {
            var merchant = member.Skills.Modified(Skill.Merchant);
            if (merchant == 0 || merchant < bestSkill) continue;
            best = member;
            bestSkill = merchant;
        }
        if (best is not null)
        {
            var cost = (short)(15 - bestSkill);
            if (cost <= best.Stats.Modified(Stat.Stamina))
            {
                best.DrainStamina(cost);
                return ((byte)shopkeeperMerchant - bestSkill) * step;
            }
        }
        return (byte)shopkeeperMerchant * step;
    }

    /// <summary>
    /// Adds Barter as a markup: price 100 at barter 0.15 costs 115, truncated to ushort.
    /// </summary>
    public int BuyPrice(ItemInstance item)
    {
        float price = item.Price;
        var markup = Barter * price;
        return (ushort)(price + markup);
    }

    /// <summary>
    /// Takes Barter off and keeps SellShare of the rest: price 100, barter 0.15, share 0.5 gives
    /// 42.5, truncated to 42.
    /// </summary>
    public int SellPrice(ItemInstance item)
    {
        float price = item.Price;
        var cut = 1f - Barter;
        var raw = price * cut * _items.Rules.SellShare;
        return (ushort)raw;
    }

    public TradeResult Buy(RecordId item)
    {
        var stack = Stock.Find(item);
        if (stack is null) return TradeResult.NoneLeft;
        var price = BuyPrice(stack.Instance);
        // All checks run before any change, and gold is taken only after the inventory accepts the
        // unit.
        if (_party.Gold < price) return TradeResult.CantAfford;
        if (_party.Inventory.Count(item) >= _items.Rules.StackLimit) return TradeResult.StackFull;
        if (!_party.Inventory.Add(item, 1)) return TradeResult.InventoryFull;
        _party.Gold -= (uint)price;
        Trade.NoteFirstPotion(stack.Item, _items, _flags);
        return TradeResult.Done;
    }

    public TradeResult Sell(RecordId item, int quantity)
    {
        var stack = _party.Inventory.Find(item);
        if (stack is null) return TradeResult.NoneLeft;
        var price = SellPrice(stack.Instance);
        // Items worth 1 or less are refused; quantity is then clamped to what the party holds, and
        // gold is paid per unit.
        if (price <= 1) return TradeResult.Refused;
        quantity = Math.Min(quantity, stack.Quantity);
        _party.Inventory.Take(item, quantity);
        _party.Gold += (uint)price * (uint)quantity;
        return TradeResult.Done;
    }

    /// <summary>Appraisal from 0 to 6: the party's best intelligence and merchant skill
    /// set the factor, weighed against the asking price.</summary>
    public int Appraise(ItemInstance item)
    {
        // Aptitude is the highest intelligence plus six times merchant skill over all members,
        // dead or alive; an empty party gives 0.
        int aptitude = _party.Members
            .Select(m => (ushort)(m.Stats.Modified(Stat.Intelligence)
                                  + m.Skills.Modified(Skill.Merchant) * 6))
            .DefaultIfEmpty().Max();
        // Aptitude 0 gives a factor of 0.5 and aptitude 100 about 1.0; the result is then scaled
        // by three times the base price over the buy price, rounded and capped at 6.
        var factor = aptitude * aptitude * -0.0186603f;
        factor += aptitude * 2.366025f;
        factor += 50f;
        factor /= 100f;
        factor = Math.Clamp(factor, 0f, 125f);
        float price = item.Item.Price;
        price *= factor;
        price *= 3f;
        price /= BuyPrice(item);
        var read = (int)Rounding.HalfAwayToByte(price);
        return Math.Min(read, 6);
    }

    /// <summary>
    /// Offers 1, 5, 10 and 20 when below the held count, then the full count: held 12 gives 1, 5,
    /// 10, 12.
    /// </summary>
    public static IReadOnlyList<int> Quantities(int held)
        => held == 1 ? [1] : new[] { 1, 5, 10, 20 }.Where(q => q < held).Append(held).ToList();
}

public sealed class LootWindow
{
    private readonly Party _party;
    private readonly ItemCatalog _items;
    private readonly FlagNetwork? _flags;

    private LootWindow(ItemPile loot, int gold, Party party, ItemCatalog items, FlagNetwork? flags)
    {
        Loot = loot;
        Gold = gold;
        _party = party;
        _items = items;
        _flags = flags;
    }

    public ItemPile Loot { get; }
    public int Gold { get; }

    public static LootWindow Open(ItemPile loot, int gold, Party party, ItemCatalog items,
        FlagNetwork? flags = null)
    {
        // Gold is credited on every call, so opening the same pile twice pays twice.
        party.Gold += (uint)gold;
        return Showing(loot, gold, party, items, flags);
    }

    /// <summary>Shows a pile without paying its gold to the party.</summary>
    public static LootWindow Showing(ItemPile loot, int gold, Party party, ItemCatalog items,
        FlagNetwork? flags = null)
        => new(loot, gold, party, items, flags);

    public TradeResult Take(RecordId item)
    {
        var stack = Loot.Find(item);
        if (stack is null) return TradeResult.NoneLeft;
        var held = _party.Inventory.Count(item);
        if (held >= _items.Rules.StackLimit) return TradeResult.StackFull;
        // Moves only as many as fit under StackLimit: limit 99 with 90 held and 20 in the pile
        // moves 9 and leaves 11.
        var quantity = Math.Min(stack.Quantity, _items.Rules.StackLimit - held);
        if (!_party.Inventory.Add(item, quantity, stack.Instance)) return TradeResult.InventoryFull;
        Loot.Take(item, quantity);
        Trade.NoteFirstPotion(stack.Item, _items, _flags);
        return TradeResult.Done;
    }

    public TradeResult Drop(RecordId item, int quantity)
    {
        var stack = _party.Inventory.Find(item);
        if (stack is null) return TradeResult.NoneLeft;
        if (!Droppable(stack.Instance)) return TradeResult.Refused;
        _party.Inventory.Take(item, quantity);
        Loot.Add(item, quantity);
        return TradeResult.Done;
    }

    /// <summary>
    /// Applies SellShare without barter: price 3 at share 0.5 truncates to 1, so Drop refuses it.
    /// </summary>
    public bool Droppable(ItemInstance item)
        => (ushort)(item.Price * _items.Rules.SellShare) > 1;

    public bool CanLeave => Loot.CanLeave;
}

internal static class Trade
{
    public static void NoteFirstPotion(Item item, ItemCatalog items, FlagNetwork? flags)
    {
        // Only potions count, and only when a flag network is present; the flag is set only while
        // still clear.
        if (item.Kind != ItemKind.Potion || flags is null) return;
        if (!flags.IsSet(items.Rules.FirstPotionFlag))
            flags.TrySet(items.Rules.FirstPotionFlag, true);
    }
}
