using System.Numerics;
using DRADALIA.Core.Chunks;

namespace DRADALIA.Core.Physics;

/// <summary>
/// The triangles rays are cast against, grouped by the chunk they came from.
/// </summary>
public sealed class VisibleWorld
{
    /// <summary>
    /// One triangle ready to hit: three <see cref="Vector3"/>s, a unit
    /// <see cref="Normal"/>, and whether a hit is absorbed by it rather than
    /// rebounding off it.
    /// </summary>
    private readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C, Vector3 Normal, bool Absorbs) : IGridTriangle;

    private readonly TriangleGrid<Triangle> _grid = new();

    private readonly List<Triangle> _near = [];

    public int Count => _grid.Count;

    /// <summary>Adds one chunk's triangles, shifted by <paramref name="offset"/>.</summary>
    public void Add(ChunkKey key, IEnumerable<DrawnTriangle> triangles, Vector3 offset)
    {
        var mine = new List<Triangle>();
        foreach (var (A, B, C, Absorbs) in triangles)
        {
            var normal = Vector3.Cross(B - A, C - A);
            if (normal.Length() < 1e-6f) continue;
            mine.Add(new Triangle(A + offset, B + offset, C + offset, Vector3.Normalize(normal), Absorbs));
        }

        _grid.Add(key, mine);
    }

    public bool Remove(ChunkKey key) => _grid.Remove(key);

    public void Clear() => _grid.Clear();

    /// <summary>
    /// The nearest triangle a ray from <paramref name="from"/> to <paramref name="to"/>
    /// crosses. Sets the <paramref name="normal"/> it glances off (flipped to face the
    /// ray) and whether that triangle <paramref name="absorbs"/> what it touches.
    /// </summary>
    public bool Raycast(Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal, out bool absorbs,
        ChunkKey? only = null)
    {
        var delta = to - from;
        var best = float.MaxValue;
        normal = point = default;
        absorbs = false;
        var fromX = Math.Min(from.X, to.X);
        var toX = Math.Max(from.X, to.X);
        var fromZ = Math.Min(from.Z, to.Z);
        var toZ = Math.Max(from.Z, to.Z);
        _grid.Near(fromX, fromZ, toX, toZ, _near, only);
        foreach (var t in _near)
        {
            if (Cross(from, delta, t) is not { } distance || distance >= best) continue;
            best = distance;
            normal = Vector3.Dot(t.Normal, delta) > 0 ? -t.Normal : t.Normal;
            absorbs = t.Absorbs;
        }

        if (best == float.MaxValue) return false;
        point = from + delta * best;
        return true;
    }

    /// <summary>
    /// Where a ray from <paramref name="from"/> along <paramref name="delta"/> crosses a
    /// triangle, if it does. Möller–Trumbore; <c>t</c> runs zero to one over the walk.
    /// </summary>
    private static float? Cross(Vector3 from, Vector3 delta, in Triangle t)
    {
        var edge1 = t.B - t.A;
        var edge2 = t.C - t.A;
        var h = Vector3.Cross(delta, edge2);
        var det = Vector3.Dot(edge1, h);
        if (MathF.Abs(det) < 1e-9f) return null;
        var inverse = 1f / det;
        var outside = from - t.A;
        var u = Vector3.Dot(outside, h) * inverse;
        if (u is < 0 or > 1) return null;
        var q = Vector3.Cross(outside, edge1);
        var v = Vector3.Dot(delta, q) * inverse;
        if (v < 0 || u + v > 1) return null;
        var hit = Vector3.Dot(edge2, q) * inverse;
        return hit is >= 0 and <= 1 ? hit : null;
    }
}
