/*
 * Turns a Borg9 byte array into a Borg9Map. It reads the header's counts and section offsets and
 * checks that each section starts where the one before it ends, rounded up to 8 bytes where Align
 * is used. It then decodes the vertices, the triangles and each cell's runs of indices. Triangles
 * name vertices by byte offset, which Vertex turns into indices. Cells name entries in the shared
 * triangle and object index lists by byte offset, which Indices resolves. Objects come from
 * Borg9Voxels.Read over the whole array.
 */
using System.Numerics;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Rom.Maps;

/// <summary>
///   The scene's terrain collision grid, parsed from a Borg9 file.
/// </summary>
public sealed record Borg9Map(
    Vector3 Origin, Vector2 CellSize, int Columns, int Rows,
    IReadOnlyList<Vector3> Vertices,
    IReadOnlyList<RomCollisionTriangle> Triangles,
    IReadOnlyList<VoxelObject> Objects,
    IReadOnlyList<CollisionCell> Cells
)
{
    private const int HeaderSize = 0x50;
    private const int CellRecordSize = 0x14;

    /// <summary>
    ///   The byte at 0x1b of the header.
    /// </summary>
    public byte DrawnNeighbours { get; init; }

    /// <summary>
    /// Cells are stored row by row, so with 4 columns the cell (1, 2) is entry 2 * 4 + 1 = 9. Only
    /// the list's own bounds check guards x and z.
    /// </summary>
    public CollisionCell Cell(int x, int z) => Cells[z * Columns + x];

    public static Borg9Map Parse(byte[] data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException(
                $"A Borg9 is at least 0x{HeaderSize:X} bytes, not 0x{data.Length:X}.");
        Span<byte> file = data;
        Vector3 origin = new(Be.F32(file, 0x00), Be.F32(file, 0x04), Be.F32(file, 0x08));
        Vector2 cellSize = new(Be.F32(file, 0x0c), Be.F32(file, 0x10));
        int roomTriangles = Be.U16(file, 0x14);
        int columns = Be.U16(file, 0x1c), rows = Be.U16(file, 0x1e), cellCount = Be.U16(file, 0x2a);
        int vertexCount = (int)Be.U32(file, 0x20), roomObjects = Be.U16(file, 0x18),
            triangleCount = Be.U16(file, 0x24);
        int triangleIndices = (int)Be.U32(file, 0x2c), objectIndices = (int)Be.U32(file, 0x34),
            vertices = (int)Be.U32(file, 0x38), triangles = (int)Be.U32(file, 0x3c),
            objects = (int)Be.U32(file, 0x44), cells = (int)Be.U32(file, 0x48);
        // These checks fix the section order: triangle indices right after the header, then object
        // indices, vertices, triangles and objects. The cell offset is not chained; the check
        // further down only keeps the cells inside the data.
        Be.Expect("Borg9", "triangle indices", triangleIndices, HeaderSize);
        // With 3 room triangles of 2 bytes each, 0x50 + 6 = 0x56, which Align raises to 0x58.
        Be.Expect("Borg9", "object indices", objectIndices, Align(triangleIndices + roomTriangles * 2));
        Be.Expect("Borg9", "vertices", vertices, Align(objectIndices + roomObjects * 2));
        Be.Expect("Borg9", "triangles", triangles, Align(vertices + vertexCount * 12));
        // Objects follow the triangles with no alignment.
        Be.Expect("Borg9", "objects", objects, triangles + triangleCount * RomCollisionTriangle.Size);
        if (cellCount != columns * rows)
            throw new InvalidDataException(
                $"The Borg9 has {cellCount} cells for a {columns}×{rows} grid.");
        if (cells + cellCount * CellRecordSize > data.Length)
            throw new InvalidDataException(
                $"The Borg9's cells run past its end (0x{data.Length:X}).");
        Vector3[] vertexArray = new Vector3[vertexCount];
        for (int index = 0; index < vertexCount; index++)
            vertexArray[index] = new(
                Be.F32(file, vertices + index * 12),
                Be.F32(file, vertices + index * 12 + 4),
                Be.F32(file, vertices + index * 12 + 8));
        var triangleArray = new RomCollisionTriangle[triangleCount];
        for (int index = 0; index < triangleCount; index++)
        {
            Span<byte> record = file.Slice(triangles + index * RomCollisionTriangle.Size, RomCollisionTriangle.Size);
            uint surface = Be.U32(record, 0x18);
            // Any surface value from 0 to 25 is accepted; larger values are rejected before the
            // cast to byte.
            if (surface > 25u)
                throw new InvalidDataException(
                    $"Triangle {index} has unknown surface {surface}.");
            triangleArray[index] = new(
                Vertex(Be.U32(record, 0), vertexCount, index),
                Vertex(Be.U32(record, 4), vertexCount, index),
                Vertex(Be.U32(record, 8), vertexCount, index),
                new(
                    Be.F32(record, 0x0c),
                    Be.F32(record, 0x10),
                    Be.F32(record, 0x14)),
                (CollisionSurface)(byte)surface,
                (CollisionFlags)Be.U16(record, 0x1c),
                Be.U16(record, 0x1e));
        }
        var cellArray = new CollisionCell[cellCount];
        for (int index = 0; index < cellCount; index++)
        {
            Span<byte> record = file.Slice(cells + index * CellRecordSize, CellRecordSize);
            cellArray[index] = new(
                Indices(file, triangleIndices, (int)Be.U32(record, 0x00),
                    Be.U16(record, 0x0c), roomTriangles, triangleCount, index),
                Indices(file, objectIndices, (int)Be.U32(record, 0x08),
                    Be.U16(record, 0x10), roomObjects, Be.U16(file, 0x28), index));
        }
        return new Borg9Map(
            origin, cellSize, columns, rows, vertexArray, triangleArray, Borg9Voxels.Read(data), cellArray)
        {
            DrawnNeighbours = file[27],
        };
    }

    private static int Vertex(uint offset, int vertexCount, int triangle)
    {
        // A vertex offset counts bytes in steps of 12, so 0x24 is vertex 3. That needs at least 4
        // vertices, and an offset that is not a multiple of 12 is rejected.
        if (offset % 12 != 0 || offset / 12 >= vertexCount)
            throw new InvalidDataException($"Triangle {triangle} names vertex offset 0x{offset:X}.");
        return (int)(offset / 12);
    }

    private static int[] Indices(Span<byte> s, int list, int offset, int count, int listCount,
        int limit, int cell)
    {
        // An empty run returns at once, without checking its offset.
        if (count == 0) return [];
        // The offset counts bytes into the list, and each entry is 2 bytes. Offset 4 with count 3
        // reads entries 2 to 4, so the list needs at least 5 entries.
        if (offset % 2 != 0 || offset / 2 + count > listCount)
            throw new InvalidDataException($"Cell {cell}'s list at 0x{offset:X} ({count}) runs past its end.");
        int[] result = new int[count];
        for (int index = 0; index < result.Length; index++)
        {
            result[index] = Be.U16(s, list + offset + index * 2);
            // Triangle runs are checked against the triangle count. Object runs are checked
            // against the header word at 0x28.
            if (result[index] >= limit)
                throw new InvalidDataException($"Cell {cell} names {result[index]}, but there are {limit}.");
        }
        return result;
    }

    /// <summary>
    /// This rounds up to a multiple of 8. For example, 0x56 + 7 = 0x5D, and 0x5D &amp; ~7 = 0x58;
    /// an offset that is already a multiple of 8 stays the same.
    /// </summary>
    private static int Align(int offset) => (offset + 7) & ~7;
}
