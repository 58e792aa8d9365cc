using DRADALIA.Plugins;

namespace DRADALIA.Core.Items;

/// <summary>
/// A pile of shed items: at most 64 stacks, items the rules refuse are
/// refused, and an item that must be taken blocks leaving
/// (<c>docs/items/CONTAINERS.md#shed-items-and-piles</c>).
/// </summary>
public sealed class ItemPile
{
    public const int Capacity = 64;

    private readonly ItemCatalog _catalog;
    private readonly List<ItemStack> _stacks = new();

    public ItemPile(ItemCatalog catalog) => _catalog = catalog;

    public IReadOnlyList<ItemStack> Stacks => _stacks;

    public ItemStack? Find(RecordId item) => _stacks.FirstOrDefault(s => s.Item.Id == item);

    public bool Add(RecordId item, int quantity = 1) => Add(_catalog[item], quantity);

    public bool Add(Item item, int quantity = 1)
    {
        if (_catalog.Rules.Refused.Contains(item.Id))
            return false;
        item = PartyInventory.Replace(_catalog, item);
        var existing = Find(item.Id);
        if (existing is not null)
        {
            Change(existing, quantity);
            return true;
        }
        // A full pile refuses a 65th stack (docs/items/CONTAINERS.md#shed-items-and-piles).
        if (_stacks.Count == Capacity)
            return false;
        _stacks.Add(new ItemStack(new ItemInstance(item), quantity));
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

    /// <summary>False while a pile stack holds an item that must be taken (<c>docs/items/CONTAINERS.md#leaving-a-pile</c>).</summary>
    public bool CanLeave => !_stacks.Any(s => s.Item.Traits.MustTake);

    private void Change(ItemStack stack, int quantity)
    {
        stack.Quantity += quantity;
        if (stack.Quantity >= _catalog.Rules.StackLimit)
            stack.Quantity = _catalog.Rules.StackLimit;
        else if (stack.Quantity <= 0)
            _stacks.Remove(stack);
    }
}
