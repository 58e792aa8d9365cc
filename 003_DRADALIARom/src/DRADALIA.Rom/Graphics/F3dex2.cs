/*
 * Decodes an N64 display list into triangles, reading 8-byte big-endian commands from an offset
 * until the end command. A 32-slot vertex buffer holds state between commands: vertex loads fill
 * slots from segment memory, modify commands rewrite a loaded slot's texture coordinates, and
 * triangle commands copy vertices out of it. Segment numbers in vertex addresses resolve through
 * the supplied dictionary. Any other opcode, an out-of-range load or an unloaded slot throws
 * InvalidDataException.
 */
using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

public readonly record struct N64Triangle(N64Vertex A, N64Vertex B, N64Vertex C);

public static class F3dex2
{
    /// <summary>
    /// Slot count of the vertex buffer; loads past it, or triangle indices at or above it, throw.
    /// </summary>
    public const int VertexBufferSize = 32;

    private const byte GVtx = 0x01;
    private const byte GModifyVtx = 0x02;
    private const byte GCullDl = 0x03;
    private const byte GTri1 = 0x05;
    private const byte GTri2 = 0x06;
    private const byte GEndDl = 0xDF;
    private const byte ModifySt = 0x14;

    public static List<N64Triangle> Run(ReadOnlySpan<byte> data, int offset, IReadOnlyDictionary<int, ReadOnlyMemory<byte>> segments, int textureScale = 0x10000)
    {
        // Null marks a slot no load has filled yet.
        var buffer = new N64Vertex?[VertexBufferSize];
        var triangles = new List<N64Triangle>();
        for (int pc = offset; ; pc += 8)
        {
            // A list without the end command throws here rather than reading past the data.
            if (pc + 8 > data.Length)
                throw new InvalidDataException($"The display list at 0x{offset:X} runs off the end without G_ENDDL.");
            uint w0 = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pc));
            uint w1 = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(pc + 4));
            switch ((byte)(w0 >> 24))
            {
                case GVtx:
                    LoadVertices(buffer, w0, w1, segments);
                    break;
                case GModifyVtx:
                {
                    byte where = (byte)(w0 >> 16);
                    if (where != ModifySt)
                        throw new InvalidDataException($"G_MODIFYVTX of 0x{where:X2} at 0x{pc:X} isn't supported.");
                    // The command stores twice the slot index, so halving gives the slot.
                    int index = (int)(w0 & 0xFFFF) >> 1;
                    var vertex = Loaded(buffer, index, pc);
                    // Coordinates arrive already multiplied by textureScale and are divided back;
                    // the default 0x10000 leaves them unchanged.
                    vertex.S = Unscale((short)(w1 >> 16), textureScale, pc);
                    vertex.T = Unscale((short)w1, textureScale, pc);
                    buffer[index] = vertex;
                    break;
                }
                // Culling is ignored; it produces no geometry.
                case GCullDl:
                    break;
                case GTri1:
                    triangles.Add(Triangle(buffer, w0, pc));
                    break;
                case GTri2:
                    triangles.Add(Triangle(buffer, w0, pc));
                    // The second word holds another triangle in the first word's layout.
                    triangles.Add(Triangle(buffer, w1, pc));
                    break;
                case GEndDl:
                    return triangles;
                default:
                    throw new InvalidDataException($"Display-list command 0x{w0 >> 24:X2} at 0x{pc:X} isn't supported.");
            }
        }
    }

    private static void LoadVertices(N64Vertex?[] buffer, uint w0, uint w1, IReadOnlyDictionary<int, ReadOnlyMemory<byte>> segments)
    {
        // Count sits in bits 12 to 19 and the low byte is twice the end slot. For 0x01020040,
        // count is 0x20 = 32 and end is 32, so slots 0 to 31 load.
        int count = (int)(w0 >> 12) & 0xFF;
        int end = (int)(w0 & 0xFF) >> 1;
        int start = end - count;
        if (start < 0 || end > VertexBufferSize)
            throw new InvalidDataException($"G_VTX loads vertices {start} to {end - 1}.");

        // The top byte of w1 picks the segment by its low nibble, and the low 24 bits give the
        // offset into it; each vertex is 16 bytes.
        int segment = (int)(w1 >> 24) & 0xF;
        int address = (int)(w1 & 0xFFFFFF);
        if (!segments.TryGetValue(segment, out var memory))
            throw new InvalidDataException($"G_VTX reads from segment 0x{segment:X}, which isn't set.");
        if (address + count * 16 > memory.Length)
            throw new InvalidDataException($"G_VTX reads {count} vertices at 0x{w1:X8}, past the segment's end.");

        var source = memory.Span.Slice(address);
        for (int i = 0; i < count; i++)
        {
            var vertex = N64Vertex.Read(source.Slice(i * 16));
            // Parity counts from the start of this load, not from the buffer slot.
            vertex.SecondOfPair = i % 2 == 1;
            buffer[start + i] = vertex;
        }
    }

    private static short Unscale(short value, int scale, int pc)
    {
        // For example, scale 0x8000 and value 100 give 200, and 200 × 0x8000 equals 100 × 65536,
        // so it passes. Inexact results or ones outside the short range throw.
        long unscaled = value * 65536L / scale;
        if (unscaled * scale != value * 65536L || unscaled is < short.MinValue or > short.MaxValue)
            throw new InvalidDataException($"G_MODIFYVTX at 0x{pc:X} sets a texture coordinate of {value}, which scale 0x{scale:X} can't have produced.");
        return (short)unscaled;
    }

    /// <summary>
    /// Each triangle index is a byte at bits 16, 8 and 0, halved like other slot indices.
    /// </summary>
    private static N64Triangle Triangle(N64Vertex?[] buffer, uint word, int pc) => new(
        Loaded(buffer, (int)((word >> 16) & 0xFF) >> 1, pc),
        Loaded(buffer, (int)((word >> 8) & 0xFF) >> 1, pc),
        Loaded(buffer, (int)(word & 0xFF) >> 1, pc));

    private static N64Vertex Loaded(N64Vertex?[] buffer, int index, int pc)
    {
        N64Vertex? vertex = index < VertexBufferSize ? buffer[index] : null;
        if (!vertex.HasValue)
            throw new InvalidDataException($"The command at 0x{pc:X} uses vertex {index}, which isn't loaded.");
        return vertex.GetValueOrDefault();
    }
}
