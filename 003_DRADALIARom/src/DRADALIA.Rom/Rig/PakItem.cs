namespace DRADALIA.Rom.Rig;

/// <summary>
/// A single item on the ground (or carried), packed in 28 bits. A stat scroll keeps its owner's
/// stat and amount in the top 10 bits: <c>stat * 128 + (amount + 50)</c>, 50 meaning “reads 0”.
/// </summary>
public sealed record PakItem(int Id, int Charges, int StatMod = 0)
{
    /// <summary>(stat, amount), or null when this item is not a stat scroll.</summary>
    public (int Stat, int Amount)? Stat => StatMod != 0
        ? (StatMod >> 7, (StatMod & 127) - 50)
        : null;

    /// <summary>
    /// With stat 3 and amount 5, the result is 3 * 128 + 55 = 439. Only the amount is masked to 7
    /// bits, so it wraps outside -50 to 77. Write rejects any result of 1024 or more.
    /// </summary>
    public static int MakeStatMod(int stat, int amount)
        => (stat << 7) | ((amount + 50) & 127);

    /// <summary>
    /// The fields are 13 + 5 + 10 = 28 bits, in this order. An all-zero item means an empty slot
    /// and reads as null.
    /// </summary>
    internal static PakItem? Read(ref BitReader bits)
    {
        int id = (int)bits.Read(13);
        int charges = (int)bits.Read(5);
        int statMod = (int)bits.Read(10);
        return id == 0 && charges == 0 && statMod == 0 ? null : new PakItem(id, charges, statMod);
    }

    internal static void Write(ref BitWriter bits, PakItem? item)
    {
        // An out-of-range item throws before any of its bits are written. An empty slot still
        // takes its 28 bits.
        if (item is null)
            bits.Skip(13 + 5 + 10);
        else if (item.Id is < 0 or >= (1 << 13) || item.Charges is < 0 or >= (1 << 5) || item.StatMod is < 0 or >= (1 << 10))
            throw new InvalidOperationException($"Item 0x{item.Id:X4} with {item.Charges} charges doesn't fit the save's 28 bits.");
        else
        {
            bits.Write((uint)item.Id, 13);
            bits.Write((uint)item.Charges, 5);
            bits.Write((uint)item.StatMod, 10);
        }
    }
}

/// <summary>A stack of identical <see cref="PakItem"/>s.</summary>
public sealed record PakStack(int Quantity, PakItem Item);
