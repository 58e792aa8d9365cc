namespace DRADALIA.Rom.Compression;

/// <summary>An LZB decoder: flag bits and gamma coded lengths read from a bit register,
/// interleaved with literal and distance bytes.</summary>
public static class Lzb
{
    /// <summary>The distance value that ends the stream.</summary>
    private const uint EndMarker = 0xFFFF_FFFF;

    /// <remarks>Distances beyond this need one extra length unit.</remarks>
    private const uint FarDistance = 3328;

    public static DecompressResult Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        var c = new LzCursor(src, dst);
        BitBuffer bits = default;
        uint bytes = 1;

        while (true)
        {
            // Flag bits
            while (bits.Read(ref c) == 1)
            {
                c.CopyLiterals(1);
            }

            // Distance
            var length = ReadGamma(ref c, ref bits);
            uint distance;
            if (length == 2)
            {
                distance = bytes;
            }
            else
            {
                distance = ((length - 3) * 256) + c.ReadByte();
                if (distance == EndMarker)
                {
                    return c.Result;
                }

                bytes = distance = distance + 1;
            }

            // Match length
            var n = bits.Read(ref c) << 1;
            n |= bits.Read(ref c);
            if (n == 0)
            {
                n = ReadGamma(ref c, ref bits) + 2;
            }

            if (distance > FarDistance)
            {
                n++;
            }

            c.CopyMatch(distance, n + 1);
        }
    }

    /// <summary>An interleaved gamma code: a value bit, then a bit that is 1 at the end.</summary>
    private static uint ReadGamma(ref LzCursor c, ref BitBuffer bits)
    {
        uint n = 1;
        do
        {
            n = (n * 2) + bits.Read(ref c);
        }
        while (bits.Read(ref c) == 0);

        return n;
    }

    /// <summary>The decoder's most significant first bit register. When its low 8 bits are
    /// empty it reloads from the next byte with a 1 sentinel bit, so each byte yields 8 bits.</summary>
    private struct BitBuffer
    {
        private uint _bits;

        public uint Read(ref LzCursor c)
        {
            _bits <<= 1;
            if ((_bits & 0xFF) == 0)
            {
                _bits = ((uint)c.ReadByte() << 1) + 1U;
            }

            return (_bits >> 8) & 1;
        }
    }
}
