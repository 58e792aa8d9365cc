using System.Globalization;

namespace DRADALIA.Rom.Db;

/// <summary>An item id: the high byte is the table type and the low byte the
/// index within that type.</summary>
public readonly record struct ItemId(ushort Value) : IComparable<ItemId>
{
    public static ItemId None => default;

    public DbType Type => (DbType)(Value >> 8);
    /// <summary>The index within its type.</summary>
    public byte Index => (byte)Value;
    public bool IsNone => Value == 0;

    public static ItemId Of(DbType type, byte index) => new((ushort)(((byte)type << 8) | index));

    public int CompareTo(ItemId other) => Value.CompareTo(other.Value);
    public override string ToString() => "0x" + Value.ToString("X4", CultureInfo.InvariantCulture);
}
