using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Rom.Maps;

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// Welds the open seams between the meshes of neighbouring map chunks, and between the parts of one scene, by moving vertices on open edges onto
/// each other or onto a nearby open edge.
/// </summary>
public static class SeamWelds
{
    // How far apart the open edges of two neighbouring chunk pieces may be and still be welded; also the cell size of the edge lookups.
    internal const float ChunkGap = 0.25f;

    // How far apart two parts of one model may be and still be welded.
    internal const float ModelGap = 0.01f;

    // How far outside its own cell footprint a weld may lie for two neighbouring pieces.
    internal const float Border = 16f;

    /// <summary>
    /// A weld may close a gap of at most this share of the shorter of the two edges: edges 0.4 and
    /// 1.0 long allow at most 0.1.
    /// </summary>
    internal const float EdgeShare = 0.25f;

    /// <summary>
    /// Two triangles lie across a seam when the cosine of the angle between their offsets from it
    /// is below this, so more than 60 degrees apart. A flat continuation gives -1; a triangle
    /// folded back onto the other gives nearly 1.
    /// </summary>
    internal const float Fold = 0.5f;

    // Welded positions are snapped to steps of 1/Grid.
    internal const float Grid = 256f;

    // Step at which positions count as the same point.
    private const float Same = 1e-05f;

    /// <summary>
    /// Where each welded vertex settles, as a position in its scene's own space, keyed by the scene whose model carries it.
    /// </summary>
    /// <remarks>
    /// Chunks are welded per map set. Every chunk draws its scene and, if it has one, its alternate scene; each is placed at the chunk's origin.
    /// </remarks>
    public static Dictionary<int, Dictionary<DrawVertex, Vector3>> ForChunks(
        IReadOnlyList<MapChunk> chunks,
        Func<int, byte[]?> read,
        Func<int, bool> animated)
    {
        // A scene drawn by more than one chunk is fixed: its vertices are not moved, because one offset would serve every place it is drawn.
        Dictionary<int, int> users = chunks.SelectMany(c => new[] { c.Scene, c.AltScene })
            .Where(s => s != 0).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        // Parsed models are kept across every set, so a model named by many scenes is parsed once.
        Dictionary<int, Borg2Geometry> models = [];
        Dictionary<int, Dictionary<DrawVertex, Vector3>> offsets = [];

        // Each set is welded apart from the others, so pieces of different sets never meet in one
        // Geometry.
        foreach (IGrouping<MapSet, MapChunk> set in chunks.GroupBy(c => c.Set))
        {
            float cell = MapSets.CellSize(set.Key);
            Geometry geometry = new();

            foreach (MapChunk chunk in set)
            {
                // Both layers of a chunk share its origin and cell; the Alt flag keeps them from
                // welding to each other.
                foreach ((int index, bool alt) in new[] { (chunk.Scene, false), (chunk.AltScene, true) })
                {
                    // Scene 0 stands for no scene. It is also left out of the user counts, which
                    // the lookup below relies on.
                    if (index == 0)
                        continue;

                    Piece piece = new(index, MapSets.ChunkOrigin(chunk), alt, animated(index),
                        (chunk.Row, chunk.Column), cell, users[index] > 1);
                    // Every scene drawn must have data; a null read fails here.
                    geometry.Add(piece, Borg5Scene.Parse(read(index)!), i => Model(models, read, i));
                }
            }

            // Only a scene drawn by a single chunk can come back with moves, because a fixed
            // member stops any weld it is part of. So no set overwrites another set's entry.
            foreach ((int scene, Dictionary<DrawVertex, Vector3> moves) in Weld(geometry))
                offsets[scene] = moves;
        }

        return offsets;
    }

    /// <summary>
    /// Welds the seams between the parts of a single scene.
    /// </summary>
    public static Dictionary<DrawVertex, Vector3> ForScene(int index, Borg5Scene scene, Func<int, byte[]?> read)
    {
        Dictionary<int, Borg2Geometry> models = [];
        Geometry geometry = new();
        // A lone piece has no cell, so only welds inside it happen, up to ModelGap. NodesMove
        // keeps parts on different nodes apart.
        geometry.Add(new(index, Vector3.Zero, false, true, null, 0f, false), scene, i => Model(models, read, i));
        // A scene with nothing moved gives an empty map.
        return Weld(geometry).GetValueOrDefault(index) ?? [];
    }

    // The model parsed once and shared by every scene that names it.
    private static Borg2Geometry Model(Dictionary<int, Borg2Geometry> models, Func<int, byte[]?> read, int index)
        => models.TryGetValue(index, out Borg2Geometry? found) ? found
            : models[index] = Borg2Geometry.Parse(read(index)!);

    // === Welding ===

    internal sealed record Piece(int Scene, Vector3 Offset, bool Alt, bool NodesMove, (int Row, int Column)? Cell, float CellSize, bool Fixed)
    {
        // How far a point lies outside this piece's cell footprint, the larger of the distances along X and Z.
        public float Past(Vector3 p)
            => MathF.Max(0f, MathF.Max(Offset.X - p.X, p.X - (Offset.X + CellSize))) is var dx
            && MathF.Max(0f, MathF.Max(Offset.Z - p.Z, p.Z - (Offset.Z + CellSize))) is var dz
                ? MathF.Max(dx, dz)
                : 0f;
    }

    /// <summary>
    /// Position is in the space all pieces share: the draw's world matrix applied, then the piece
    /// offset added. At names the draw and vertex to write the result back to.
    /// </summary>
    internal readonly record struct Vertex(int Piece, DrawVertex At, Vector3 Position);

    /// <summary>
    /// A, B and C index Vertices; Node is the transform the triangle is drawn under.
    /// </summary>
    internal readonly record struct Triangle(int A, int B, int C, int Piece, int Node);

    internal sealed class Geometry
    {
        public List<Piece> Pieces { get; } = [];
        public List<Vertex> Vertices { get; } = [];
        public List<Triangle> Triangles { get; } = [];

        public void Add(Piece piece, Borg5Scene scene, Func<int, Borg2Geometry> model)
        {
            // Index of the piece about to be added; every vertex and triangle below points back to
            // it.
            int first = Pieces.Count;
            Pieces.Add(piece);

            for (int d = 0; d < scene.Draws.Count; d++)
            {
                Borg5Draw draw = scene.Draws[d];
                Borg2Geometry geometry = model(scene.Models[draw.Model]);
                Borg5Transform node = scene.Transforms[draw.Transform];
                // Only draws under a plain pivot rotation are welded; billboards and other
                // transform kinds stay where they are.
                if (!SceneGltf.IsDrawn(geometry, draw.DisplayList) || node.Op != Borg5TransformOp.PivotRotate || node.Flags.HasFlag(Borg5TransformFlags.Billboard))
                    continue;

                Borg2Mesh mesh = geometry.Meshes[draw.DisplayList];
                Matrix4x4 world = scene.WorldMatrix(draw.Transform);
                // Mesh indices are local to the mesh, so they are shifted by where its vertices
                // start in the shared list.
                int start = Vertices.Count;

                for (int i = 0; i < mesh.Vertices.Length; i++)
                    Vertices.Add(new(first, new(d, i), Vector3.Transform(SceneGltf.Position(geometry, mesh.Vertices[i]), world) + piece.Offset));

                // Trailing indices short of a full triangle are ignored.
                for (int t = 0; t + 2 < mesh.Indices.Length; t += 3)
                    Triangles.Add(new(start + mesh.Indices[t], start + mesh.Indices[t + 1], start + mesh.Indices[t + 2], first, draw.Transform));
            }
        }

        /// <summary>
        /// The same as the scene form but from raw positions; every vertex is recorded as draw 0.
        /// </summary>
        public void Add(Piece piece, IReadOnlyList<Vector3> vertices, IEnumerable<(int, int, int, int)> triangles)
        {
            int first = Pieces.Count;
            Pieces.Add(piece);
            int start = Vertices.Count;

            for (int i = 0; i < vertices.Count; i++)
                Vertices.Add(new(first, new(0, i), vertices[i] + piece.Offset));

            foreach ((int a, int b, int c, int node) in triangles)
                Triangles.Add(new(start + a, start + b, start + c, first, node));
        }
    }

    /// <summary>
    /// P and Q are point indices with P &lt; Q. Triangle is the first triangle that used the edge,
    /// and Third is that triangle's point off the edge.
    /// </summary>
    private readonly record struct Edge(int P, int Q, int Triangle, int Third);

    /// <summary>
    /// Buckets items by cells of the given size. Near scans the cells around a point, so it finds
    /// every item within one cell size of it, and some further off.
    /// </summary>
    private sealed class SpatialHash(float size)
    {
        private readonly Dictionary<(int X, int Y, int Z), List<int>> _cells = [];

        private (int X, int Y, int Z) Cell(Vector3 v)
            => ((int)MathF.Floor(v.X / size), (int)MathF.Floor(v.Y / size), (int)MathF.Floor(v.Z / size));

        public void Add(Vector3 at, int item) => Add(Cell(at), item);

        private void Add((int X, int Y, int Z) cell, int item)
        {
            if (!_cells.TryGetValue(cell, out List<int>? found)) _cells[cell] = found = [];
            found.Add(item);
        }

        // Indexed at every half cell along the segment as well as at its end points, so a point near the middle of a long edge finds it.
        public void AddSegment(Vector3 p, Vector3 q, int item)
        {
            // Half-cell steps: a 1.0 edge with 0.25 cells gives 9 steps and 10 samples. The cap
            // bounds the work on very long edges, whose samples then lie further apart.
            int pieces = Math.Min((int)(Vector3.Distance(p, q) / (size / 2f)) + 1, 10000);
            HashSet<(int, int, int)> seen = [];

            for (int i = 0; i <= pieces; i++)
            {
                (int, int, int) cell = Cell(Vector3.Lerp(p, q, i / (float)pieces));
                // An edge that crosses a cell more than once is listed in it once.
                if (seen.Add(cell))
                    Add(cell, item);
            }
        }

        public IEnumerable<int> Near(Vector3 at)
        {
            (int x, int y, int z) = Cell(at);
            HashSet<int> found = [];

            // A neighbour may lie across a cell boundary, so the scan is a 3x3x3 neighbourhood rather than the one cell the point lies in.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (_cells.TryGetValue((x + dx, y + dy, z + dz), out List<int>? list))
                            foreach (int item in list)
                                if (found.Add(item))
                                    yield return item;
        }
    }

    // How far apart two triangles' edges may be and still be welded at the given site.
    private static float Limit(Geometry g, int a, int b, Vector3 site)
    {
        Triangle A = g.Triangles[a], B = g.Triangles[b];
        Piece pieceA = g.Pieces[A.Piece];
        Piece pieceB = g.Pieces[B.Piece];

        // Within one piece, parts on different nodes of an animated model move apart and are not welded.
        if (A.Piece == B.Piece)
            return A.Node != B.Node && pieceA.NodesMove ? 0f : ModelGap;

        // Pieces without a cell, on different layers or in cells that are not neighbours are not welded.
        (int Row, int Column)? cellA = pieceA.Cell, cellB = pieceB.Cell;
        // Diagonal neighbours count: the larger of the row and column differences must be at most
        // 1.
        bool separated = cellA is null || cellB is null || pieceA.Alt != pieceB.Alt
            || Math.Max(Math.Abs(cellA.Value.Row - cellB.Value.Row), Math.Abs(cellA.Value.Column - cellB.Value.Column)) > 1;
        if (separated)
            return 0f;

        // Both pieces must reach the site within Border of their own footprint.
        if (pieceA.Past(site) <= Border && pieceB.Past(site) <= Border)
            return ChunkGap;

        return 0f;
    }

    internal static Dictionary<int, Dictionary<DrawVertex, Vector3>> Weld(Geometry g)
    {
        // Vertices at the same position on the same layer are merged into one point.
        Dictionary<(bool Alt, long X, long Y, long Z), int> position = [];
        // member maps each vertex to its merged point; members lists the vertices of each point.
        int[] member = new int[g.Vertices.Count];
        List<System.Numerics.Vector3> points = [];
        List<List<int>> members = [];

        for (int v = 0; v < g.Vertices.Count; v++)
        {
            Vector3 at = g.Vertices[v].Position;
            (bool, long, long, long) key = (g.Pieces[g.Vertices[v].Piece].Alt, Quantise(at.X), Quantise(at.Y), Quantise(at.Z));

            // Alt is part of the key, so the two layers never share a point, even where they
            // coincide.
            if (!position.TryGetValue(key, out int found))
            {
                position[key] = found = points.Count;
                points.Add(at);
                members.Add([]);
            }

            member[v] = found;
            members[found].Add(v);
        }

        // How many triangles use each edge, with the first triangle and its third point; degenerate triangles are skipped.
        Dictionary<(int, int), (int Count, int Triangle, int Third)> uses = [];
        for (int t = 0; t < g.Triangles.Count; t++)
        {
            Triangle tri = g.Triangles[t];
            int[] p = [member[tri.A], member[tri.B], member[tri.C]];
            // Triangles collapsed by the merge are skipped, so their edges count as neither open
            // nor shared.
            if (p[0] == p[1] || p[1] == p[2] || p[0] == p[2])
                continue;

            for (int k = 0; k < 3; k++)
            {
                (int, int) edge = Ordered(p[k], p[(k + 1) % 3]);
                // Edges are keyed with the smaller point first, so both windings of one edge count
                // together.
                uses[edge] = uses.TryGetValue(edge, out var found) ? (found.Count + 1, found.Triangle, found.Third) : (1, t, p[(k + 2) % 3]);
            }
        }

        // Open edges are the ones only a single triangle uses.
        List<Edge> edges = [];
        Dictionary<(int, int), int> lookup = [];
        Dictionary<int, List<int>> touching = [];
        foreach (var ((a, b), use) in uses)
        {
            // Edges used by two or more triangles lie inside a surface and are not seams.
            if (use.Count != 1)
                continue;
            lookup[(a, b)] = edges.Count;
            foreach (int p in new[] { a, b })
                (touching.TryGetValue(p, out List<int>? found) ? found : touching[p] = []).Add(edges.Count);
            edges.Add(new(a, b, use.Triangle, use.Third));
        }

        // Cells of ChunkGap, the widest gap any weld allows, so Near finds every end point close
        // enough to weld.
        SpatialHash seam = new(ChunkGap);
        foreach (int p in touching.Keys)
            seam.Add(points[p], p);

        // Pairs of open edges that nearly meet join their end points into groups.
        int[] parent = members.Select((_, p) => p).ToArray();
        // The largest span any weld of this point was checked against; it later bounds how far the
        // point may move.
        float[] limitOf = new float[points.Count];

        for (int e = 0; e < edges.Count; e++)
        {
            Edge edge = edges[e];

            // A is taken near P and B near Q. Since every pair is tried, an edge running the other
            // way is matched too.
            foreach (int A in seam.Near(points[edge.P]))
                foreach (int B in seam.Near(points[edge.Q]))
                {
                    // other <= e skips the edge itself and pairs already tried from the other
                    // side.
                    if (A == B || !lookup.TryGetValue(Ordered(A, B), out int other) || other <= e)
                        continue;

                    Edge across = edges[other];

                    // The gap is the larger of the two end-point distances.
                    float limit = Math.Max(Vector3.Distance(points[edge.P], points[A]), Vector3.Distance(points[edge.Q], points[B]));
                    // The span is judged at the midpoint of this edge.
                    float span = Limit(g, edge.Triangle, across.Triangle, (points[edge.P] + points[edge.Q]) / 2f);
                    if (limit > span)
                        continue;

                    // Short of a quarter of the shorter of the two edges.
                    if (limit > EdgeShare * Math.Min(Length(points, edge), Length(points, across)))
                        continue;

                    // The two triangles must lie on opposite sides of the seam.
                    if (!Seam(points[edge.P], points[edge.Q], points[edge.Third], points[across.Third]))
                        continue;

                    // Ends that the two edges already share are left as they are.
                    foreach ((int keep, int drop) in new[] { (edge.P, A), (edge.Q, B) })
                    {
                        if (keep == drop)
                            continue;
                        limitOf[keep] = Math.Max(limitOf[keep], span);
                        limitOf[drop] = Math.Max(limitOf[drop], span);
                        // Joins the two groups under the root of drop.
                        parent[Root(parent, keep)] = Root(parent, drop);
                    }
                }
        }

        // Each group moves to its snapped middle, unless that is too far for a member, two members share an edge or a member belongs to a fixed piece.
        Dictionary<int, Vector3> moved = [];
        // Only open-edge points can be welded; groups of one are left alone.
        foreach (IGrouping<int, int> group in touching.Keys.GroupBy(p => Root(parent, p)))
        {
            List<int> list = group.ToList();
            if (list.Count < 2)
                continue;

            Vector3 middle = list.Aggregate(Vector3.Zero, (sum, p) => sum + points[p]) / list.Count;
            // Welding two points that share an edge would collapse a triangle. One member too far
            // from the middle stops the whole group, not just itself.
            if (list.Any(p => Vector3.Distance(points[p], middle) > limitOf[p]) || list.Any(p => list.Any(q => p < q && uses.ContainsKey(Ordered(p, q))))
                || list.Any(p => members[p].Any(v => g.Pieces[g.Vertices[v].Piece].Fixed)))
                continue;

            // Snapped to 1/256 steps, so welded points from both sides get exactly the same value:
            // 0.3 becomes 77/256, about 0.30078.
            Vector3 at = Snap(middle);
            foreach (int p in list)
                moved[p] = at;
        }

        // Open edges at their welded positions, so a point slides onto where an edge ends up.
        SpatialHash stops = new(ChunkGap);
        for (int e = 0; e < edges.Count; e++)
            stops.AddSegment(moved.TryGetValue(edges[e].P, out Vector3 mp) ? mp : points[edges[e].P], moved.TryGetValue(edges[e].Q, out Vector3 mq) ? mq : points[edges[e].Q], e);

        // A point left unwelded slides onto the nearest open edge it lies close to.
        foreach (int p in touching.Keys.Where(p => !moved.ContainsKey(p)).ToList())
        {
            Vector3 at = points[p];
            (float Distance, Vector3 Foot)? best = null;

            foreach (int q in stops.Near(at))
            {
                Edge edge = edges[q];

                Vector3 a = moved.TryGetValue(edge.P, out Vector3 ma) ? ma : points[edge.P];
                Vector3 b = moved.TryGetValue(edge.Q, out Vector3 mb) ? mb : points[edge.Q];

                Vector3 axis = b - a;
                // t is where the point projects along the edge, 0 at a and 1 at b; only feet
                // strictly inside the edge count.
                float t = Vector3.Dot(at - a, axis) / axis.LengthSquared();
                if (t <= 0 || t >= 1 || edge.P == p || edge.Q == p)
                    continue;

                Vector3 foot = a + axis * t;
                float distance = Vector3.Distance(at, foot);

                List<Edge> reaching = touching[p].Select(i => edges[i]).ToList();
                // The most generous limit over the point's own open edges.
                float limit = reaching.Max(k => Limit(g, k.Triangle, edge.Triangle, foot));
                // Skipped when the point is already on the edge, out of reach, or within reach of
                // either end of the target edge.
                if (distance < Same || distance > limit || Vector3.Distance(at, a) <= limit || Vector3.Distance(at, b) <= limit)
                    continue;
                // Not onto an edge of its own triangle, and only across the seam from one of its triangles.
                if (reaching.Any(k => k.Triangle == edge.Triangle) || !reaching.Any(k => Seam(a, b, points[edge.Third], Centroid(g, k.Triangle))))
                    continue;
                // One of its neighbours along its own open edges must lie close to the target edge as well.
                if (!reaching.Any(k => Off(moved.TryGetValue(k.P == p ? k.Q : k.P, out Vector3 m) ? m : points[k.P == p ? k.Q : k.P], a, b) <= limit))
                    continue;
                // The nearest qualifying foot wins.
                if (best is null || distance < best.Value.Distance)
                    best = (distance, foot);
            }

            // A point with a vertex in a fixed piece never slides.
            if (best is not null && !members[p].Any(v => g.Pieces[g.Vertices[v].Piece].Fixed))
                moved[p] = best.Value.Foot;
        }

        // Written per scene, in the scene's own space.
        Dictionary<int, Dictionary<DrawVertex, Vector3>> byScene = [];
        // Every vertex merged into a point takes its new position.
        foreach (var (p, at) in moved)
            foreach (int v in members[p])
            {
                Vertex vertex = g.Vertices[v];
                Piece piece = g.Pieces[vertex.Piece];
                (byScene.TryGetValue(piece.Scene, out var moves) ? moves : byScene[piece.Scene] = [])[vertex.At] = at - piece.Offset;
            }

        return byScene;
    }

    // Whether points a and b lie on opposite sides of the line through p and q, measured by the angle between their offsets from that line.
    internal static bool Seam(Vector3 p, Vector3 q, Vector3 a, Vector3 b)
    {
        Vector3 axis = Vector3.Normalize(q - p);
        Vector3 x = a - p - axis * Vector3.Dot(a - p, axis), y = b - p - axis * Vector3.Dot(b - p, axis);
        // A squared offset under 1e-12 means the point lies on the line and has no side; both
        // points must have one.
        return x.LengthSquared() >= 1e-12f && y.LengthSquared() >= 1e-12f && Vector3.Dot(Vector3.Normalize(x), Vector3.Normalize(y)) < Fold;
    }

    // Distance of x from the line through p and q.
    private static float Off(Vector3 x, Vector3 p, Vector3 q)
    {
        Vector3 axis = Vector3.Normalize(q - p), at = x - p;
        return (at - axis * Vector3.Dot(at, axis)).Length();
    }

    private static Vector3 Centroid(Geometry g, int t)
    {
        Triangle triangle = g.Triangles[t];
        // Uses the positions from before any welding.
        return (g.Vertices[triangle.A].Position + g.Vertices[triangle.B].Position + g.Vertices[triangle.C].Position) / 3f;
    }

    private static float Length(List<Vector3> points, Edge e) => Vector3.Distance(points[e.P], points[e.Q]);

    internal static Vector3 Snap(Vector3 v)
        => new(MathF.Round(v.X * Grid) / Grid, MathF.Round(v.Y * Grid) / Grid, MathF.Round(v.Z * Grid) / Grid);

    /// <summary>
    /// Positions merge only when they round to the same 1e-5 step; two positions a hair apart on
    /// either side of a step boundary stay separate.
    /// </summary>
    private static long Quantise(float x) => (long)MathF.Round(x / Same);

    private static (int, int) Ordered(int a, int b) => a < b ? (a, b) : (b, a);

    // The group a point belongs to, shortening the path on the way.
    private static int Root(int[] parent, int p) => parent[p] != p ? parent[p] = Root(parent, parent[p]) : p;
}
