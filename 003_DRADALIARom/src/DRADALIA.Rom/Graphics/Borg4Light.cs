using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// A light colour stored as three big-endian <see cref="float"/> values, one each for red, green and blue.
/// </summary>
public sealed record Borg4Light(float Red, float Green, float Blue)
{
    /// <summary>
    /// The exact size of the raw data a <see cref="Borg4Light"/> is parsed from.
    /// </summary>
    public const int Size = 24;

    /// <summary>
    /// Creates a <see cref="Borg4Light"/> out of the given raw data
    /// </summary>
    /// <param name="data">The raw bytes holding the Red, Green and Blue values at offsets 4, 8 and 12</param>
    /// <returns>A <see cref="Borg4Light"/> derived from the given bytes</returns>
    public static Borg4Light Parse(byte[] data)
    {
        if (data.Length != Size) throw new InvalidDataException($"A Borg4 is 0x{Size:X} bytes, not 0x{data.Length:X}.");

        return new(
            Red: ReadBorg4(4),
            Green: ReadBorg4(8),
            Blue: ReadBorg4(12)
        );

        float ReadBorg4(int offset) => BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(offset));
    }
}
