using DRADALIA.Plugins;

namespace DRADALIA.Core.Items;

/// <summary>A stack of one item and its quantity, in the party's inventory or a pile.</summary>
public sealed class ItemStack
{
    public ItemStack(ItemInstance instance, int quantity)
    {
        Instance = instance;
        Quantity = quantity;
    }

    public ItemInstance Instance { get; }
    public int Quantity { get; internal set; }
    public Item Item => Instance.Item;

    public override string ToString() => $"{Item.Name} × {Quantity}";
}
