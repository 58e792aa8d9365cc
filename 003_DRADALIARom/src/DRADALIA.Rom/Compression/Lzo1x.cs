/*
 * Decodes a raw LZO1X stream as a state machine over Step, where t carries the current instruction
 * byte or a pending literal count from one step to the next. Every read, literal copy and
 * back-reference goes through LzCursor, which throws DecompressionException on an overrun or a
 * distance before the output start. Decoding stops only at a 0x10-0x1f match whose distance is
 * zero, and returns the input and output counts.
 */
namespace DRADALIA.Rom.Compression;

/// <summary>
/// A raw LZO1X decoder, without block framing.
/// </summary>
public static class Lzo1x
{
    private const uint M2MaxDistance = 0x0800;

    private enum Step
    {
        LiteralRun,
        FirstLiteralRun,
        Match,
        MatchNext,
        TrailingLiterals,
    }

    /// <summary>Decompresses <paramref name="src"/> into <paramref name="dst"/>.</summary>
    public static DecompressResult Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        var c = new LzCursor(src, dst);
        uint t = 0;
        var step = Step.LiteralRun;
        // A first byte above 17 is an initial literal run of byte minus 17: 0x15 copies 4
        // literals, while 18 to 20 leave 1 to 3 literals for TrailingLiterals, whose next byte is
        // a match.
        if (c.Peek() > 17)
        {
            t = c.ReadByte() - 17U;
            if (t < 4)
            {
                step = Step.TrailingLiterals;
            }
            else
            {
                c.CopyLiterals(t);
                step = Step.FirstLiteralRun;
            }
        }

        while (true)
        {
            switch (step)
            {
                case Step.LiteralRun:
                    t = c.ReadByte();
                    if (t >= 16)
                    {
                        step = Step.Match;
                        break;
                    }

                    if (t == 0)
                    {
                        // A zero count is extended: the bytes 00 05 give 15 + 255 + 5, and 3 is
                        // added below, so 278 literals.
                        t = 15 + ReadLongLength(ref c);
                    }

                    c.CopyLiterals(t + 3);
                    step = Step.FirstLiteralRun;
                    break;

                case Step.FirstLiteralRun:
                    t = c.ReadByte();
                    if (t >= 16)
                    {
                        step = Step.Match;
                        break;
                    }

                    // After a literal run, a byte below 16 is a 3-byte match beyond 0x800: t = 4
                    // and next byte 1 give 2049 + 1 + 4 = 2054.
                    c.CopyMatch(M2MaxDistance + 1 + (t >> 2) + ((uint)c.ReadByte() << 2), 3);
                    step = Step.MatchNext;
                    break;

                case Step.Match:
                    if (t >= 64)
                    {
                        // A byte 0x44 gives distance 1 + 1 + next byte times 8 and length 2 + 1 =
                        // 3.
                        var distance = 1 + ((t >> 2) & 7) + ((uint)c.ReadByte() << 3);
                        c.CopyMatch(distance, (t >> 5) + 1);
                    }
                    else if (t >= 32)
                    {
                        var length = t & 31;
                        if (length == 0)
                        {
                            length = 31 + ReadLongLength(ref c);
                        }

                        c.CopyMatch(1 + ReadDistance14(ref c), length + 2);
                    }
                    else if (t >= 16)
                    {
                        var length = t & 7;
                        if (length == 0)
                        {
                            length = 7 + ReadLongLength(ref c);
                        }

                        // A zero distance is the end marker.
                        var distance = ((t & 8) << 11) + ReadDistance14(ref c);
                        // Bit 3 of t becomes 0x4000, so nonzero distances here reach 16385 to
                        // 49151 once 0x4000 is added.
                        if (distance == 0)
                        {
                            return c.Result;
                        }

                        c.CopyMatch(distance + 0x4000, length + 2);
                    }
                    else
                    {
                        // Reached only after trailing literals: a 2-byte match at distance 1 to
                        // 1024.
                        c.CopyMatch(1 + (t >> 2) + ((uint)c.ReadByte() << 2), 2);
                    }

                    step = Step.MatchNext;
                    break;

                case Step.MatchNext:
                    // The byte two back is the instruction byte for one-byte-distance forms, or
                    // the first distance byte for 14 bit forms; its low bits count 0 to 3 trailing
                    // literals.
                    t = c.At(c.In - 2) & 3U;

                    // A zero tail means the next byte starts a literal run.
                    step = t == 0 ? Step.LiteralRun : Step.TrailingLiterals;
                    break;

                case Step.TrailingLiterals:
                    c.CopyLiterals(t);
                    t = c.ReadByte();
                    step = Step.Match;
                    break;
            }
        }
    }

    /// <summary>The 14 bit distance of the 0x10-0x1f and 0x20-0x3f forms: the top 6 bits of the
    /// first byte, then the second byte above them.</summary>
    private static uint ReadDistance14(ref LzCursor c)
    {
        uint b1 = c.ReadByte();
        uint b2 = c.ReadByte();
        // Bytes 0x0C 0x01 give 3 + 64 = 67.
        return (b1 >> 2) + (b2 << 6);
    }

    /// <summary>The zero run extension shared by the literal run and the 0x10-0x1f and
    /// 0x20-0x3f length forms, which encode a zero as 0x00.</summary>
    private static uint ReadLongLength(ref LzCursor c)
    {
        uint length = 0;
        // Each zero byte adds 255 until the first nonzero byte, which is added too: 00 00 05 gives
        // 515.
        while (c.Peek() == 0)
        {
            length += 255;
            c.In++;
        }

        return length + c.ReadByte();
    }
}
