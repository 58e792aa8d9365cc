/*
 * A forward-only cursor over one table's bytes. Every typed read goes through Bytes, which checks
 * the length, slices the span and advances Position, so fields must be read in the order they are
 * stored.
 */
using System.Buffers.Binary;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Db;

/// <summary>Bounds-checked cursor over a record's bytes; a read past the end
/// of the table is a fault.</summary>
internal ref struct RecordReader(ReadOnlySpan<byte> data)
{
    readonly ReadOnlySpan<byte> _data = data;
    public int Position { readonly get; private set; } = 0;
    public readonly int Remaining => _data.Length - Position;

    public ReadOnlySpan<byte> Bytes(int count)
    {
        // Negative counts are rejected as well; for example, Bytes(4) with Remaining at 3 throws
        // and leaves Position unchanged.
        if (count < 0 || count > Remaining)
            throw new InvalidDataException($"Read of {count} bytes at 0x{Position:X} runs past the end of the {_data.Length}-byte table.");
        var bytes = _data.Slice(Position, count);
        Position += count;
        return bytes;
    }

    public byte U8() => Bytes(1)[0];
    public sbyte S8() => (sbyte)U8();
    public ushort U16Le() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
    public ushort U16Be() => BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));
    public short S16Be() => BinaryPrimitives.ReadInt16BigEndian(Bytes(2));
    public uint U32Be() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));
    /// <summary>
    /// Ids are read little-endian, unlike the Be readers.
    /// </summary>
    public ItemId Id() => new(U16Le());
    /// <summary>
    /// Reads count ids in order, advancing Position by two bytes per id.
    /// </summary>
    public ItemId[] Ids(int count) { var ids = new ItemId[count]; for (var i = 0; i < count; i++) ids[i] = Id(); return ids; }
    public byte[] Array(int count) => Bytes(count).ToArray();
    public string Name(int length) => GameText.Field(Bytes(length));

    /// <summary>Reads a one-byte count and discards the slack to its 4-byte
    /// boundary.</summary>
    public byte Count() { var n = U8(); Bytes(3); return n; }

    /// <summary>
    /// Peeks without advancing Position; an empty marker matches even at the end.
    /// </summary>
    public readonly bool StartsWith(ReadOnlySpan<byte> marker) => _data[Position..].StartsWith(marker);
}
