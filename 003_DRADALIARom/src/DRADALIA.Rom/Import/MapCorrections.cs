/*
 * Moves chosen scene objects, with their collision triangles, inside imported Borg9 maps when the
 * import options ask for it. The outer Apply finds each move's chunk, takes its collision map
 * index, and swaps that map for a moved copy. The inner Apply first checks the object's scene and
 * position, the triangle range, that no other triangle uses the body's vertices, and that those
 * vertices centre on the object, and throws InvalidDataException if any check fails.
 */
using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Rom.Maps;

namespace DRADALIA.Rom.Import;

/// <summary>
/// Moves scene objects, together with their collision triangles, to corrected positions in the imported maps.
/// </summary>
internal static class MapCorrections
{
    /// <summary>A scene object, and the collision triangles of its body, to move by an offset.</summary>
    internal sealed record MovedObject(
        MapSet Set, string Chunk, int Object, int Scene, Vector3 At, int FirstTriangle, int Triangles, Vector3 By);

    internal static readonly MovedObject RoogCaveMushroom = new(
        MapSet.RoogCave, "D01", Object: 12, Scene: 0x0bcb, new(11.234437f, -0.11293948f, 22.542595f),
        FirstTriangle: 926, Triangles: 8, By: new(-0.124f, 0f, 0.696f));

    /// <summary>
    /// An empty list makes Apply change nothing.
    /// </summary>
    internal static IReadOnlyList<MovedObject> Moved(ImportOptions options) => options.FixMushroom ? [RoogCaveMushroom] : [];

    /// <summary>Applies all <see cref="Moved"/> objects' fixes to <paramref name="maps"/>' Borg9s.</summary>
    public static void Apply(
        IReadOnlyList<MapChunk> chunks, Dictionary<int, Borg9Map> maps, ImportOptions options)
    {
        foreach (var moved in Moved(options))
        {
            // Single throws unless exactly one chunk matches the set and name.
            var borg9 = chunks.Single(c => c.Set == moved.Set && c.Name == moved.Chunk).Collision;
            maps[borg9] = Apply(moved, borg9, maps[borg9]);
        }
    }

    /// <summary>
    /// Moves the object and its collision triangles in one <see cref="Borg9Map"/>, after checking that they are where expected.
    /// </summary>
    internal static Borg9Map Apply(MovedObject moved, int borg9, Borg9Map map)
    {
        string Where() => $"Borg9 {borg9} ({moved.Set} {moved.Chunk}), object {moved.Object}";

        var o = moved.Object < map.Objects.Count ? map.Objects[moved.Object] : null;
        // Only the first model is checked, and the position must lie within 0.001 units of At.
        if (o?.Data is not SceneData { Models: [var p, ..] } || p.Borg != moved.Scene
            || Vector3.Distance(o.Position, moved.At) > 0.001f)
        {
            throw new InvalidDataException($"{Where()} isn't scene 0x{moved.Scene:X4} at {moved.At}, which the importer moves.");
        }

        // For the mushroom this is triangles 926 to 933, so the map needs at least 934 triangles.
        var body = Enumerable.Range(moved.FirstTriangle, moved.Triangles).ToList();
        if (body[^1] >= map.Triangles.Count)
        {
            throw new InvalidDataException($"{Where()}: the map has no triangle {body[^1]}.");
        }

        var vertices = body.SelectMany(t => new[] { map.Triangles[t].A, map.Triangles[t].B, map.Triangles[t].C }).ToHashSet();
        // Moving a vertex that another triangle uses would bend that neighbour, so any sharing
        // stops the import.
        var shared = map.Triangles.Index()
            .Where(t => !body.Contains(t.Index)
                && (vertices.Contains(t.Item.A) || vertices.Contains(t.Item.B) || vertices.Contains(t.Item.C)))
            .Select(t => t.Index)
            .ToList();
        if (shared.Count > 0)
        {
            throw new InvalidDataException(
                $"{Where()}: its triangles share vertices with triangles {string.Join(", ", shared)}.");
        }

        // Each distinct vertex counts once, because the set drops repeats.
        var centre = vertices.Aggregate(Vector3.Zero, (sum, v) => sum + map.Vertices[v]) / vertices.Count;
        // Only X and Z are compared, so the body may sit at any height.
        var offset = new Vector2(centre.X - moved.At.X, centre.Z - moved.At.Z);
        if (offset.Length() > 0.01f)
        {
            throw new InvalidDataException(
                $"{Where()}: triangles {body[0]}–{body[^1]} aren't its body, centred at {centre}.");
        }

        // Vertices and the object move by the same offset, so the body stays aligned with its
        // scene.
        return map with
        {
            Vertices = [.. map.Vertices.Select((v, i) => vertices.Contains(i) ? v + moved.By : v)],
            Objects = [.. map.Objects.Select(x => x.Index != o.Index ? x : x with { Position = x.Position + moved.By })],
        };
    }
}
