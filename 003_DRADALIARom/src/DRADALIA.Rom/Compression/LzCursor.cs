namespace DRADALIA.Rom.Compression;

/// <summary>Bounds checked reads from a compressed block and bounds checked writes into its
/// decompressed buffer, shared by both decoders.</summary>
internal ref struct LzCursor
{
    private readonly ReadOnlySpan<byte> _src;
    private readonly Span<byte> _dst;

    public int In;
    public int Out;

    public LzCursor(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        _src = src;
        _dst = dst;
    }

    public readonly DecompressResult Result => new(In, Out);

    /// <summary>The next byte, or a <see cref="DecompressionException"/> on an overrun.</summary>
    public readonly byte Peek()
    {
        if (In >= _src.Length)
        {
            throw new DecompressionException($"Input overrun at 0x{In:X}.");
        }

        return _src[In];
    }

    public readonly byte At(int index) => _src[index];

    public byte ReadByte()
    {
        var b = Peek();
        In++;
        return b;
    }

    public void CopyLiterals(uint count)
    {
        if (count > _src.Length - In)
        {
            throw new DecompressionException($"Input overrun: {count} literals at 0x{In:X}.");
        }

        CheckOutput(count);
        _src.Slice(In, (int)count).CopyTo(_dst.Slice(Out));
        In += (int)count;
        Out += (int)count;
    }

    /// <summary>Copies an overlapping reference one byte at a time so it replicates its
    /// own output when the distance is short.</summary>
    public void CopyMatch(uint distance, uint count)
    {
        if (distance == 0 || distance > Out)
        {
            throw new DecompressionException($"Back-reference {distance} at output 0x{Out:X} is before the start.");
        }

        CheckOutput(count);
        var from = Out - (int)distance;
        for (var i = 0; i < count; i++)
        {
            _dst[Out++] = _dst[from + i];
        }
    }

    private readonly void CheckOutput(uint count)
    {
        if (count > _dst.Length - Out)
        {
            throw new DecompressionException(
                $"Output overrun: {count} bytes at 0x{Out:X} into a {_dst.Length}-byte buffer.");
        }
    }
}
