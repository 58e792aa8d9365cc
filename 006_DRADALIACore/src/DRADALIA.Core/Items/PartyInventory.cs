using DRADALIA.Core.Flags;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Items;

/// <summary>The party's stacked inventory, shared by the whole party and bounded by its general slots (<c>docs/items/ITEMS.md#party-inventory</c>).</summary>
public sealed class PartyInventory
{
    private readonly List<ItemStack> _stacks = new();

    // The flags a key item sets when taken and clears when its stack is gone.
    // Optional so an inventory without a world builds as before.
    private readonly FlagNetwork? _flags;

    public PartyInventory(ItemCatalog catalog, FlagNetwork? flags = null)
    {
        _flags = flags;
        Catalog = catalog;
    }

    public ItemCatalog Catalog { get; }
    public IReadOnlyList<ItemStack> Stacks => _stacks;

    public ItemStack? Find(RecordId item) => _stacks.FirstOrDefault(s => s.Item.Id == item);
    public bool Has(RecordId item) => Find(item) is not null;
    public int Count(RecordId item) => Find(item)?.Quantity ?? 0;

    /// <summary>
    /// The general slots in use: one per stack of an item whose
    /// <see cref="ItemTraits.OwnSlot"/> is off
    /// (<c>docs/items/CONTAINERS.md#portability</c>).
    /// </summary>
    public int GeneralSlotsUsed
        => _stacks.Count(s => !s.Item.Traits.OwnSlot);

    public bool Add(RecordId item, int quantity = 1, ItemInstance? state = null)
        => Add(Catalog[item], quantity, state);

    public bool Add(Item item, int quantity = 1, ItemInstance? state = null)
    {
        // An item with a replacement is stored as its replacement.
        item = Replace(Catalog, item);
        var existing = Find(item.Id);
        if (existing is not null)
        {
            Change(existing, quantity);
            return true;
        }
        // A full share refuses a new stack until a slot frees
        // (CONTAINERS.md#portability).
        if (!item.Traits.OwnSlot && GeneralSlotsUsed >= Catalog.Rules.GeneralSlots)
            return false;
        if (item.KeyItem is { Region: { } region })
            _flags?.Set(region, true);
        var instance = new ItemInstance(item);
        // The state of the given instance is carried over whole.
        if (state is not null)
            instance.TakeStateOf(state);
        _stacks.Add(new ItemStack(instance, quantity));
        if (item.KeyItem is { Held: { } held })
            _flags?.Set(held, true);
        return true;
    }

    public bool Take(RecordId item, int quantity = 1)
    {
        var existing = Find(item);
        if (existing is null)
            return false;
        Change(existing, -quantity);
        return true;
    }

    public void Clear() => _stacks.Clear();

    private void Change(ItemStack stack, int quantity)
    {
        stack.Quantity += quantity;
        if (stack.Quantity >= Catalog.Rules.StackLimit)
        {
            stack.Quantity = Catalog.Rules.StackLimit;
            return;
        }
        if (stack.Quantity <= 0)
        {
            _stacks.Remove(stack);
            // A key item's Held flag is cleared with its stack.
            if (stack.Item.KeyItem is { Held: { } held })
                _flags?.Set(held, false);
        }
    }

    /// <summary>
    /// The item that stands in for <paramref name="item"/> in the rules'
    /// replacement table, or the item itself.
    /// </summary>
    internal static Item Replace(ItemCatalog catalog, Item item) =>
        catalog.Rules.Replaced.FirstOrDefault(r => r.Item == item.Id) is { } replacement
            ? catalog[replacement.With] : item;
}
