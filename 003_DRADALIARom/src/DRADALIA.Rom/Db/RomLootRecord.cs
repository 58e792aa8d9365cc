using System.Buffers.Binary;

namespace DRADALIA.Rom.Db;

/// <summary>An enemy's loot record: its name and id, the gold range, the armor,
/// shield, weapon and reagent chances, and six drop rows, of which only the
/// first two carry a quantity range.</summary>
public sealed record RomLootRecord(
    ItemId Id, string Name, ushort GoldMin, ushort GoldMax,
    byte ArmorChance, byte ShieldChance, IReadOnlyList<byte> WeaponChances,
    byte ReagentChance, byte ReagentMin, byte ReagentMax, IReadOnlyList<RomLootDrop> Drops)
{
    public const int Size = 56;

    internal static RomLootRecord Read(ref RecordReader r)
    {
        var name = r.Name(20);
        var id = r.Id();
        var goldMin = r.U16Le();
        var goldMax = r.U16Le();
        var armorChance = r.U8();
        var shieldChance = r.U8();
        var weapons = r.Array(3);                                     // percents
        var reagentChance = r.U8();
        var reagentMin = r.U8();
        var reagentMax = r.U8();
        var drops = new RomLootDrop[6];
        for (var i = 0; i < drops.Length; i++)
            drops[i] = i < 2
                ? new RomLootDrop(r.Id(), r.U8(), r.U8(), r.U8())
                : new RomLootDrop(r.Id(), r.U8(), 1, 1);              // rows past the first two store no quantity
        return new RomLootRecord(id, name, goldMin, goldMax, armorChance, shieldChance, weapons,
            reagentChance, reagentMin, reagentMax, drops);
    }
}
