using DRADALIA.Core.Items;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

// Which kinds precede which in a listing; unlisted kinds follow.
public static class InventoryOrder
{
	private static readonly ItemKind[] KindOrder = [ItemKind.Weapon, ItemKind.Shield, ItemKind.Armor, ItemKind.Potion, ItemKind.Ring, ItemKind.Wand, ItemKind.Key, ItemKind.Misc, ItemKind.Scroll];
	public static IReadOnlyList<ItemKind> Kinds => KindOrder;

	// Kind rank first, then the name, compared ordinally.
	public static int Compare(Item a, Item b) =>
		a.Kind != b.Kind ? Rank(a.Kind).CompareTo(Rank(b.Kind)) : string.CompareOrdinal(a.Name, b.Name);

	private static int Rank(ItemKind kind)
	{
		var at = Array.IndexOf(KindOrder, kind);
		// Unlisted kinds rank last. Two different unlisted kinds tie on rank and compare equal,
		// without comparing names.
		return at >= 0 ? at : int.MaxValue;
	}
}
