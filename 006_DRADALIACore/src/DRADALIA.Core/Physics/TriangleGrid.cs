using System.Numerics;
using DRADALIA.Core.Chunks;

namespace DRADALIA.Core.Physics;

/// <summary>
/// Spatial hash over one kind of triangle, filed in batches keyed by the chunk part that
/// registered each batch. A part is released with one Remove.
/// <para>Each triangle is filed under every cell of the cell size (4 units) that its world-space
/// XZ bounds overlap.</para>
/// </summary>
internal sealed class TriangleGrid<T> where T : struct, IGridTriangle
{
    const float CellSize = 4f;

    // Each thread has its own, cleared before use.
    [ThreadStatic] static HashSet<int> _seen;

    /// <summary>One part's triangles, the cells they are filed under as indices into that array,
    /// and the part's XZ bounds.</summary>
    private sealed record Part(T[] Triangles, Dictionary<(int u, int v), int[]> Cells, float MinX, float MinZ, float MaxX, float MaxZ);

    readonly Dictionary<ChunkKey, Part> _parts = new();

    /// <summary>The parts' triangles summed.</summary>
    public int Count => _parts.Values.Sum(p => p.Triangles.Length);

    /// <summary>Files a batch under its key. Re-filing a key replaces its batch.</summary>
    public void Add(ChunkKey key, List<T> triangles)
    {
        var cells = new Dictionary<(int, int), List<int>>();
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        for (int n = 0; n < triangles.Count; n++)
        {
            T t = triangles[n];
            float minTX = MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)), minTZ = MathF.Min(t.A.Z, MathF.Min(t.B.Z, t.C.Z)),
                  maxTX = MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)), maxTZ = MathF.Max(t.A.Z, MathF.Max(t.B.Z, t.C.Z));
            minX = MathF.Min(minX, minTX);
            minZ = MathF.Min(minZ, minTZ);
            maxX = MathF.Max(maxX, maxTX);
            maxZ = MathF.Max(maxZ, maxTZ);
            // Both bounds are inclusive. A triangle spanning X 3 to 5 is filed in columns 0 and 1.
            for (int u = Cell(minTX); u <= Cell(maxTX); u++)
                for (int v = Cell(minTZ); v <= Cell(maxTZ); v++)
                {
                    if (!cells.TryGetValue((u, v), out var list)) cells[(u, v)] = list = new();
                    list.Add(n);
                }
        }
        // ToArray copies the list, so the caller may reuse it. Matches from Copies refer to this
        // array.
        _parts[key] = new(triangles.ToArray(), cells.ToDictionary(c => c.Key, c => c.Value.ToArray()), minX, minZ, maxX, maxZ);
    }

    public bool Remove(ChunkKey key) => _parts.Remove(key);

    public void Clear() => _parts.Clear();

    /// <summary>This part's current triangle array, or null once it has been removed. Re-filing
    /// the key files a new array.</summary>
    public T[] Triangles(ChunkKey key) => _parts.TryGetValue(key, out var part) ? part.Triangles : null;

    /// <summary>
    /// Fills <paramref name="into"/> (cleared first) with the triangles in the cells overlapping
    /// the rectangle, distinct within each part. <paramref name="only"/> restricts it to one
    /// part's triangles.
    /// </summary>
    public void Near(float minX, float minZ, float maxX, float maxZ, List<T> into, ChunkKey? only = null)
    {
        into.Clear();
        // A ThreadStatic field starts null on each thread, so it is created here on first use.
        var seen = _seen ??= new();
        foreach (var (key, part) in _parts)
        {
            if (only != null && only != key) continue;
            // A part with no triangles keeps min at float.MaxValue and max at float.MinValue, so
            // this test always skips it.
            if (maxX < part.MinX || minX > part.MaxX || maxZ < part.MinZ || minZ > part.MaxZ) continue;
            // Indices are per part, and a triangle is filed in every cell it overlaps, so the set
            // is reset for each part to drop repeats within that part only.
            seen.Clear();
            for (int u = Cell(minX); u <= Cell(maxX); u++)
                for (int v = Cell(minZ); v <= Cell(maxZ); v++)
                {
                    if (!part.Cells.TryGetValue((u, v), out var cell)) continue;
                    foreach (int n in cell)
                        if (seen.Add(n)) into.Add(part.Triangles[n]);
                }
        }
    }

    /// <summary>
    /// Fills <paramref name="into"/> (cleared first) with the triangles of every part but
    /// <paramref name="except"/> whose corners each lie within <paramref name="tolerance"/> of a
    /// corner of <paramref name="triangle"/>, and the other way round: each match as its part's
    /// filed array and its index in it.
    /// </summary>
    public void Copies(ChunkKey except, in T triangle, float tolerance, List<(T[] triangles, int index)> into)
    {
        into.Clear();
        T t = triangle;
        // The box is widened by the tolerance so corners up to that far outside it still reach the
        // right cells. With corners at X 4.1 and tolerance 0.2, minX is 3.9, which is cell 0 as
        // well as cell 1.
        float minX = MathF.Min(t.A.X, MathF.Min(t.B.X, t.C.X)) - tolerance, minZ = MathF.Min(t.A.Z, MathF.Min(t.B.Z, t.C.Z)) - tolerance,
              maxX = MathF.Max(t.A.X, MathF.Max(t.B.X, t.C.X)) + tolerance, maxZ = MathF.Max(t.A.Z, MathF.Max(t.B.Z, t.C.Z)) + tolerance,
              squared = tolerance * tolerance;
        var seen = _seen ??= new();
        foreach (var (key, part) in _parts)
        {
            // A part with no triangles keeps min at float.MaxValue and max at float.MinValue, so
            // this test always skips it.
            if (key == except || maxX < part.MinX || minX > part.MaxX || maxZ < part.MinZ || minZ > part.MaxZ) continue;
            seen.Clear();
            for (int u = Cell(minX); u <= Cell(maxX); u++)
                for (int v = Cell(minZ); v <= Cell(maxZ); v++)
                {
                    if (!part.Cells.TryGetValue((u, v), out var cell)) continue;
                    foreach (int n in cell)
                        if (seen.Add(n) && SameCorners(in triangle, part.Triangles[n], squared) && SameCorners(part.Triangles[n], in triangle, squared))
                            into.Add((part.Triangles, n));
                }
        }
    }

    static bool SameCorners(in T a, in T b, float squared) =>
        Near(a.A, in b, squared) && Near(a.B, in b, squared) && Near(a.C, in b, squared);

    static bool Near(Vector3 p, in T b, float squared) =>
        Vector3.DistanceSquared(p, b.A) <= squared || Vector3.DistanceSquared(p, b.B) <= squared || Vector3.DistanceSquared(p, b.C) <= squared;

    /// <summary>Floor rather than truncation, so negative coordinates land in their own cell.</summary>
    static int Cell(float v) => (int)MathF.Floor(v / CellSize);
}
