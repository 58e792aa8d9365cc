namespace DRADALIA.Rom.Rig;

/// <summary>Reads a note's packed fields, most significant bit first.</summary>
public ref struct BitReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;

    /// <summary>The bits read so far.</summary>
    public int Position { get; private set; }

    public uint Read(int count)
    {
        if (count is < 0 or > 32 || Position + count > _data.Length * 8)
            throw new InvalidDataException($"Reading {count} bits at bit {Position} runs past the note's {_data.Length} bytes.");
        uint value = 0;
        for (int i = 0; i < count; i++, Position++)
            value = value << 1 | (uint)(_data[Position >> 3] >> (7 - (Position & 7)) & 1);
        return value;
    }

    public void Skip(int count)
    {
        if (Position + count > _data.Length * 8)
            throw new InvalidDataException($"Skipping {count} bits at bit {Position} runs past the note's {_data.Length} bytes.");
        Position += count;
    }
}

/// <summary>Writes a note's packed fields, most significant bit first.</summary>
public ref struct BitWriter(Span<byte> data)
{
    private readonly Span<byte> _data = data;

    public int Position { get; private set; }

    /// <summary>Writes the value's low <paramref name="count"/> bits.</summary>
    public void Write(uint value, int count)
    {
        if (count is < 0 or > 32 || Position + count > _data.Length * 8)
            throw new InvalidOperationException($"Writing {count} bits at bit {Position} runs past the note's {_data.Length} bytes.");
        for (int i = count - 1; i >= 0; i--, Position++)
        {
            int mask = 0x80 >> (Position & 7);
            if ((value >> i & 1) != 0) _data[Position >> 3] |= (byte)mask;
            else _data[Position >> 3] &= (byte)~mask;
        }
    }

    /// <summary>Leaves bits as they are.</summary>
    public void Skip(int count) => Position += count;
}
