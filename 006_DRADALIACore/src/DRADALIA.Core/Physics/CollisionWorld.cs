using System.Numerics;
using DRADALIA.Core.Chunks;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Core.Physics;

public sealed class CollisionWorld
{
    /// <summary>Toleranz, unter der Dreiecke in benachbarten Teilen als Kopien desselben Dreiecks gelten.</summary>
    public const float CopyTolerance = 0.01f;

    /// <summary>Welt-Dreiecke in einer XZ-Grid-Zelle. Nur XZ ist vernetzt — Y bleibt exakt.</summary>
    internal readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C, Vector3 Normal,
        int Surface, CollisionFlags Flags, CollisionRole Role, int Target, ChunkKey Part)
        : IGridTriangle
    {
        public Vector3 A { get; init; } = A;
        public Vector3 B { get; init; } = B;
        public Vector3 C { get; init; } = C;
        public Vector3 Normal { get; init; } = Normal;
        public int Surface { get; init; } = Surface;
        public CollisionFlags Flags { get; init; } = Flags;
        public CollisionRole Role { get; init; } = Role;
        public int Target { get; init; } = Target;
        public ChunkKey Part { get; init; } = Part;
        public Vector3 this[int i] => i == 0 ? A : i == 1 ? B : C;
        public bool Has(CollisionFlags flag) => (Flags & flag) != 0;
    }

    readonly TriangleGrid<Triangle> _grid = new();

    /// <summary>Geometrie eines Teils dazu, um offset verschoben. Entartete Dreiecke (Betrag des Kreuzprodukts unter 1e-6) entfallen.</summary>
    public void Add(ChunkKey key, IEnumerable<CollisionTriangle> triangles, Vector3 offset)
    {
        var list = new List<Triangle>();
        foreach (var t in triangles)
        {
            var cross = Vector3.Cross(t.B - t.A, t.C - t.A);
            if (cross.Length() < 1e-6f) continue;
            list.Add(new Triangle(t.A + offset, t.B + offset, t.C + offset, Vector3.Normalize(cross),
                t.Surface, t.Flags, t.Role, t.Target, key));
        }
        _grid.Add(key, list);
    }

    public bool Remove(ChunkKey key) => _grid.Remove(key);
    public void Clear() => _grid.Clear();
    public int Count => _grid.Count;
    List<(Triangle[] Triangles, int Index)>? _copies;

    /// <summary>Setzt für alle Schalter-Dreiecke des Teils mit dem Ziel toggle und für ihre Kopien die Flags auf (Flags &amp; keep) | add.</summary>
    /// <returns>Die Zahl der geänderten Dreiecke des Teils.</returns>
    public int ChangeToggles(ChunkKey key, int toggle, int keep, int add)
    {
        var triangles = _grid.Triangles(key); if (triangles is null) return 0;
        int changed = 0;
        _copies ??= [];
        for (int i = 0; i < triangles.Length; i++)
        {
            var t = triangles[i];
            if (t.Role != CollisionRole.Toggle || t.Target != toggle) continue;
            _grid.Copies(key, t, CopyTolerance, _copies);
            foreach (var (list, j) in _copies)
            { var u = list[j]; list[j] = u with { Flags = (u.Flags & (CollisionFlags)keep) | (CollisionFlags)add }; }
            var f = (t.Flags & (CollisionFlags)keep) | (CollisionFlags)add;
            if (f == t.Flags) continue;
            triangles[i] = t with { Flags = f };
            changed++;
        }
        return changed;
    }

    /// <summary>Sammelt die Dreiecke nahe dem XZ-Rechteck in into, wahlweise nur aus dem Teil only.</summary>
    internal void Near(float minX, float minZ, float maxX, float maxZ, List<Triangle> into, ChunkKey? only = null) =>
        _grid.Near(minX, minZ, maxX, maxZ, into, only);
}
