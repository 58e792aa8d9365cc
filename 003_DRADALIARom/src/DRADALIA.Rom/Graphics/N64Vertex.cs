using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// One 16-byte F3DEX2 vertex: a position, a texture coordinate, and four bytes that are its colour
/// when the mesh is unlit and its normal when lit.
/// </summary>
public record struct N64Vertex(short X, short Y, short Z, short S, short T, byte R, byte G, byte B, byte A)
{
    /// <summary>Loaded second of a pair by its G_VTX.</summary>
    public bool SecondOfPair { get; set; }

    /// <summary>The colour bytes read as a lit vertex's normal.</summary>
    public readonly (sbyte X, sbyte Y, sbyte Z) Normal => ((sbyte)R, (sbyte)G, (sbyte)B);

    public static N64Vertex Read(ReadOnlySpan<byte> b) => new(
        BinaryPrimitives.ReadInt16BigEndian(b), BinaryPrimitives.ReadInt16BigEndian(b[2..]),
        BinaryPrimitives.ReadInt16BigEndian(b[4..]), BinaryPrimitives.ReadInt16BigEndian(b[8..]),
        BinaryPrimitives.ReadInt16BigEndian(b[10..]), b[12], b[13], b[14], b[15]);
}
