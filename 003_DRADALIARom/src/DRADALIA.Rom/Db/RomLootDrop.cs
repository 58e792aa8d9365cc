namespace DRADALIA.Rom.Db;

/// <summary>One loot row: the item, its percent chance, and the quantity window.</summary>
public readonly record struct RomLootDrop(ItemId Item, byte Chance, byte Min, byte Max);
