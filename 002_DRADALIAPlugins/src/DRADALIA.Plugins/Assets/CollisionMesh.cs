using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Text.Json;

namespace DRADALIA.Plugins.Assets;

/// <summary>One triangle of the descriptor's collision: its corners, what it's
/// made of, what it does, and - for a switch or a destination - which
/// trigger or world map it points at.</summary>
public readonly record struct CollisionTriangle(Vector3 A, Vector3 B, Vector3 C,
    int Surface, CollisionRole Role, CollisionFlags Flags, int Target = 0);

/// <summary>A map's walkable geometry, read off the descriptor's own collision
/// glTF, kept with what each triangle is made of and what it does.</summary>
public static class CollisionMesh
{
    /// <summary>The attribute holding a triangle's surface id.</summary>
    public const string SurfaceAttribute = "_SURFACE";

    /// <summary>The attribute holding the role a triangle plays.</summary>
    public const string RoleAttribute = "_ROLE";

    /// <summary>The descriptor's own flag word, copied across untouched.</summary>
    public const string FlagsAttribute = "_FLAGS";

    /// <summary>The index a triggered or destination triangle points at.</summary>
    public const string TargetAttribute = "_TARGET";

    /// <summary>A map's triangles, with what each one is made of and what it
    /// does.</summary>
    /// <remarks>
    /// The importer packs every triangle's coded answer with each of its corners,
    /// so the triangle is recovered whole: which surface it is made of, and the
    /// role and the flag word stored beside it.
    /// </remarks>
    public static IReadOnlyList<CollisionTriangle> For(PluginSet plugins, RecordId map)
    {
        var path = plugins.FindAsset(map, "glb");
        // A map with no collision asset yields no triangles rather than an error.
        return path is null ? [] : Read(File.ReadAllBytes(path));
    }

    /// <summary>The same triangles, off the bytes a plugin carries.</summary>
    public static IReadOnlyList<CollisionTriangle> Read(byte[] glb)
    {
        // The reader owns the parsed JSON, so every value is copied out into triangles before it
        // is disposed.
        using var file = GlbReader.Parse(glb);
        var document = file.Root;
        var triangles = new List<CollisionTriangle>();
        if (!document.TryGetProperty("meshes", out var meshes)) return triangles;
        foreach (var mesh in meshes.EnumerateArray())
            foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
            {
                var attributes = primitive.GetProperty("attributes");
                var position = file.Floats(attributes.GetProperty("POSITION").GetInt32());
                var surface = file.Floats(attributes.GetProperty(SurfaceAttribute).GetInt32());
                var role = file.Floats(attributes.GetProperty(RoleAttribute).GetInt32());
                var flags = file.Floats(attributes.GetProperty(FlagsAttribute).GetInt32());
                float[]? target = null;
                if (attributes.TryGetProperty(TargetAttribute, out var targetAccessor))
                    target = file.Floats(targetAccessor.GetInt32());
                // Positions hold three floats per vertex, and the other attributes one per vertex,
                // all indexed by vertex. Checking every one against the surface count up front
                // means a short attribute throws before this primitive adds any triangle.
                if (position.Length / 3 < surface.Length || role.Length < surface.Length
                    || flags.Length < surface.Length || (target is not null && target.Length < surface.Length))
                    throw new InvalidDataException("The collision attributes are shorter than the surfaces.");
                // Vertices are taken three at a time with no index buffer. A trailing one or two
                // vertices are dropped: seven surfaces give triangles at 0 and 3 only. Each
                // triangle's codes are read from its first corner, truncated to int.
                for (var i = 0; i + 2 < surface.Length; i += 3)
                    triangles.Add(new CollisionTriangle(
                        Position(position, i), Position(position, i + 1), Position(position, i + 2),
                        (int)surface[i], (CollisionRole)(int)role[i], (CollisionFlags)(int)flags[i],
                        target is null ? 0 : (int)target[i]));
            }
        return triangles;
    }

    /// <summary>
    /// Vertex v occupies floats 3v to 3v+2, so vertex 2 reads floats 6, 7 and 8.
    /// </summary>
    private static Vector3 Position(float[] p, int v) => new(p[3 * v], p[3 * v + 1], p[3 * v + 2]);
}
