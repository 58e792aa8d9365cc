using System.Buffers.Binary;

namespace DRADALIA.Rom;

/// <summary>The big-endian reads of the ROM's tables and files.</summary>
public static class Be
{
    public static ushort U16(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
    public static short S16(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadInt16BigEndian(data[at..]);
    public static uint U32(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
    public static int S32(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadInt32BigEndian(data[at..]);
    public static float F32(ReadOnlySpan<byte> data, int at) => BinaryPrimitives.ReadSingleBigEndian(data[at..]);

    /// <summary>The whole table as halfwords; a trailing odd byte is left out.</summary>
    public static ushort[] U16s(ReadOnlySpan<byte> data)
    {
        var values = new ushort[data.Length / 2];
        for (int i = 0; i < values.Length; i++) values[i] = U16(data, i * 2);
        return values;
    }

    public static int[] S32s(ReadOnlySpan<byte> data)
    {
        var values = new int[data.Length / 4];
        for (int i = 0; i < values.Length; i++) values[i] = S32(data, i * 4);
        return values;
    }

    public static float[] F32s(ReadOnlySpan<byte> data)
    {
        var values = new float[data.Length / 4];
        for (int i = 0; i < values.Length; i++) values[i] = F32(data, i * 4);
        return values;
    }

    /// <summary>The halfwords from <paramref name="at"/> up to the first zero, which ends the list.</summary>
    public static List<int> U16sUntilZero(ReadOnlySpan<byte> data, int at)
    {
        var values = new List<int>();
        for (; ; at += 2)
        {
            if (at + 2 > data.Length) throw new InvalidDataException($"The list at 0x{at:X} has no zero to end it.");
            int value = U16(data, at);
            if (value == 0) return values;
            values.Add(value);
        }
    }

    /// <summary>The words from <paramref name="at"/> up to the first zero, which ends the list.</summary>
    public static List<int> U32sUntilZero(ReadOnlySpan<byte> data, int at)
    {
        var values = new List<int>();
        for (; ; at += 4)
        {
            if (at + 4 > data.Length) throw new InvalidDataException($"The list at 0x{at:X} has no zero to end it.");
            int value = S32(data, at);
            if (value == 0) return values;
            values.Add(value);
        }
    }

    /// <summary>The bytes of one part of a file, which must lie inside it.</summary>
    public static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> data, int at, int length, string file) =>
        at >= 0 && length >= 0 && at <= data.Length - length
            ? data.Slice(at, length)
            : throw new InvalidDataException($"The {file} is 0x{data.Length:X} bytes; 0x{at:X}+0x{length:X} is past its end.");

    /// <summary>Throws unless a part of a file starts where the parts before it end.</summary>
    public static void Expect(string file, string part, int at, int expected)
    {
        if (at != expected)
            throw new InvalidDataException($"The {file}'s {part} are at 0x{at:X}, not 0x{expected:X}.");
    }
}
