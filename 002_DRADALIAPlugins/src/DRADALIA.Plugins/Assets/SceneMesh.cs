/*
 * Collects every triangle of a fixed scene's GLB as SceneTriangles for walking, each tagged with
 * how its material blends and whether its texture scrolls. For loads the file through the plugin
 * set and hands the bytes to Read. Read parses SceneExtras first, so the Gltf walker knows which
 * borg1 images scroll. It then walks each root node of the scene recursively, composing node
 * transforms down the tree. SceneNames sits beside it as the one place that builds a fixed's node
 * names from a prefix and a number, with Try parsers for lights, emitters, locators and
 * animations.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace DRADALIA.Plugins.Assets;

/// <summary>
/// One solid of the fixed mesh, as a player walks it.
/// </summary>
public readonly record struct SceneTriangle(
    Vector3 A,
    Vector3 B,
    Vector3 C,
    SurfaceBlend Blend,
    bool Scrolls = false);

/// <summary>How a triangle is drawn.</summary>
public enum SurfaceBlend { Opaque, CutOut, Translucent }

/// <summary>
/// Reads a fixed's triangles straight out of its GLB.
/// </summary>
public static class SceneMesh
{
    /// <summary>
    /// The glTF TRIANGLES primitive mode; AddMesh also uses Triangles - 1 as its step of three
    /// corners.
    /// </summary>
    const int Triangles = 4;

    /// <summary>Every solid of the fixed.  None when its glb is
    /// missing.</summary>
    public static IReadOnlyList<SceneTriangle> For(PluginSet plugins, RecordId scene)
    {
        // A null path means no GLB exists for the scene, which yields an empty list rather than an
        // exception.
        var path = plugins.FindAsset(scene, "glb");
        return path is null ? [] : Read(File.ReadAllBytes(path));
    }

    /// <summary>Every mesh of every node the scene lists, transformed
    /// to the chunk's own space.</summary>
    public static IReadOnlyList<SceneTriangle> Read(byte[] glb)
    {
        // The reader is disposed when Read returns; the triangles hold plain Vector3 values, so
        // they stay valid afterwards.
        using var file = GlbReader.Parse(glb);
        var gltf = new Gltf(file, SceneExtras.Read(file));
        var triangles = new List<SceneTriangle>();
        // A file with no nodes array, no scene from file.Scene, or a scene without nodes yields an
        // empty list.
        if (!file.Root.TryGetProperty("nodes", out var nodes)
            || file.Scene is not { } scene || !scene.TryGetProperty("nodes", out var roots))
            return triangles;
        // Every root starts from the identity matrix, so a root's world matrix is just its local
        // one.
        foreach (var root in roots.EnumerateArray())
            gltf.Walk(nodes, root.GetInt32(), Matrix4x4.Identity, triangles);
        return triangles;
    }

    sealed class Gltf(GlbReader file, SceneExtras extras)
    {
        /// <summary>
        /// Borg1 numbers of the scene's scrolling textures, gathered once per walker so Look can
        /// test each material with a set lookup.
        /// </summary>
        readonly HashSet<int> _scrolling = new(
            extras.Scrolling.Select(s => s.Borg1));

        public void Walk(JsonElement nodes, int index, Matrix4x4 parent, List<SceneTriangle> into)
        {
            var node = nodes[index];
            if (node.TryGetProperty("extras", out var extras) && extras.ValueKind == JsonValueKind.Object
                && extras.TryGetProperty(ExtrasKeys.Facing, out var facing) && facing.ValueKind == JsonValueKind.True)
                return; // A facing node and everything under it is left out.

            var local = Local(node);
            // System.Numerics multiplies row vectors, so local * parent applies the node's own
            // transform first and its parent's after; the reverse order would misplace every
            // child.
            var world = local * parent;
            // The node's mesh value indexes the root meshes array.
            if (node.TryGetProperty("mesh", out var meshIndex))
                AddMesh(file.Root.GetProperty("meshes")[meshIndex.GetInt32()], world, into);
            if (node.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray())
                    Walk(nodes, child.GetInt32(), world, into);
        }

        void AddMesh(JsonElement mesh, Matrix4x4 world, List<SceneTriangle> into)
        {
            foreach (var primitive in mesh.GetProperty("primitives").EnumerateArray())
            {
                // A primitive without mode is kept, since glTF's default mode is triangles;
                // strips, fans, lines and points are skipped.
                if (primitive.TryGetProperty("mode", out var topology)
                    && topology.GetInt32() != Triangles)
                    continue; // Only triangle lists are read.
                var position = file.Floats(primitive.GetProperty("attributes")
                    .GetProperty("POSITION").GetInt32());
                var indices = primitive.TryGetProperty("indices", out var indicesAccessor)
                    ? file.Indices(indicesAccessor.GetInt32()) : null;
                // Without indices the vertices are used in order, three floats each: 12 position
                // floats give a count of 4.
                var count = indices?.Length ?? position.Length / 3;
                var (blend, scrolls) = Look(primitive);
                // Steps three corners at a time and stops once fewer than three remain: with 7
                // indices it reads corners 0..2 and 3..5 and drops the seventh.
                for (var corner = 0; corner + 2 < count; corner += Triangles - 1)
                    into.Add(new SceneTriangle(
                        Position(position, indices is null ? corner : indices[corner], world),
                        Position(position, indices is null ? corner + 1 : indices[corner + 1], world),
                        Position(position, indices is null ? corner + 2 : indices[corner + 2], world),
                        blend,
                        scrolls));
            }
        }

        /// <summary>How a triangle is drawn, read from the material it
        /// wears.  A mask cuts, a blend shows through, and anything
        /// else is opaque.</summary>
        (SurfaceBlend Blend, bool Scrolls) Look(JsonElement primitive)
        {
            // A primitive with no material is opaque and never scrolls.
            if (!primitive.TryGetProperty("material", out var material))
                return (SurfaceBlend.Opaque, false);
            var definition = file.Root.GetProperty("materials")[material.GetInt32()];
            var blend = definition.TryGetProperty("alphaMode", out var alpha)
                ? alpha.GetString() switch
                {
                    "MASK" => SurfaceBlend.CutOut,
                    "BLEND" => SurfaceBlend.Translucent,
                    _ => SurfaceBlend.Opaque,
                }
                : SurfaceBlend.Opaque;
            // A material scrolls only when its extras hold a numeric borg1 that one of the scene's
            // scrolling textures names; any other shape of extras counts as not scrolling.
            var scrolls = definition.TryGetProperty("extras", out var extras)
                && extras.ValueKind == JsonValueKind.Object
                && extras.TryGetProperty(ExtrasKeys.Borg1, out var borg1)
                && borg1.ValueKind == JsonValueKind.Number
                && _scrolling.Contains(borg1.GetInt32());
            return (blend, scrolls);
        }

        /// <summary>
        /// Vertex v occupies floats 3v, 3v+1 and 3v+2 of the POSITION array; Vector3.Transform
        /// treats the point as w = 1, so the translation applies.
        /// </summary>
        static Vector3 Position(float[] p, int v, Matrix4x4 world)
            => Vector3.Transform(new(p[3 * v], p[3 * v + 1], p[3 * v + 2]), world);

        static Matrix4x4 Local(JsonElement node)
        {
            // glTF stores the matrix column-major; passing its sixteen values in order to the
            // row-major Matrix4x4 constructor transposes it into the row-vector form
            // System.Numerics uses, putting translation m[12..14] in M41..M43.
            if (node.TryGetProperty("matrix", out var matrix))
            {
                var m = matrix.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                return new Matrix4x4(
                    m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                    m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
            }
            // A matrix, when present, wins over these; otherwise missing parts default to unit
            // scale, no rotation and no offset.
            var scale = node.TryGetProperty("scale", out var s)
                ? new Vector3(s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle()) : Vector3.One;
            var rotation = node.TryGetProperty("rotation", out var r)
                ? new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle()) : Quaternion.Identity;
            var translation = node.TryGetProperty("translation", out var t)
                ? new Vector3(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle()) : Vector3.Zero;
            // Under row vectors this order scales, then rotates, then translates, matching glTF's
            // T * R * S.
            return Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation)
                * Matrix4x4.CreateTranslation(translation);
        }
    }
}

/// <summary>What a fixed's parts are called.  One list, so the
/// exporter that writes them and the reader that finds them cannot
/// disagree about a name.</summary>
public static class SceneNames
{
    public const string Camera = "camera", FacingSuffix = " facing";

    const string TransformPrefix = "transform ", LightPrefix = "light ",
        EmitterPrefix = "emitter ", LocatorPrefix = "locator ",
        AnimationPrefix = "borg6 ", ImagePrefix = "borg1 ";

    /// <summary>The rate a stored motion is sampled at: one every
    /// sixtieth of a second.</summary>
    public const int AnimationSamplesPerSecond = 60;

    /// <summary>A moving thing's transform has its own node.</summary>
    public static string Transform(int transform) => Name(TransformPrefix, transform);

    /// <summary>A transform's billboard node.</summary>
    public static string Billboard(int transform) => Transform(transform) + " billboard";

    /// <summary>A card's turn towards the camera: a node of its own.</summary>
    public static string Facing(int transform) => Transform(transform) + FacingSuffix;

    /// <summary>A transform's card node.</summary>
    public static string Card(int transform) => Transform(transform) + " card";
    public static string Light(int light) => Name(LightPrefix, light);
    public static string Emitter(int emitter) => Name(EmitterPrefix, emitter);
    public static string Locator(int locator) => Name(LocatorPrefix, locator);
    public static string Attachment(int locator) => Locator(locator) + " attachment";
    public static string Animation(int borg6) => Name(AnimationPrefix, borg6);
    public static string Image(int borg1) => Name(ImagePrefix, borg1);

    /// <summary>
    /// An ordinal suffix test, so "transform 3 facing" from Facing(3) matches, whatever its number.
    /// </summary>
    public static bool IsFacing(string name) => name.EndsWith(FacingSuffix, StringComparison.Ordinal);

    public static bool TryLight(string name, out int light) => TryNumber(name, LightPrefix, out light);
    public static bool TryEmitter(string name, out int emitter) => TryNumber(name, EmitterPrefix, out emitter);
    public static bool TryLocator(string name, out int locator) => TryNumber(name, LocatorPrefix, out locator);
    public static bool TryAnimation(string name, out int borg6) => TryNumber(name, AnimationPrefix, out borg6);

    /// <summary>
    /// Invariant culture keeps the digits the same on every machine: Light(12) gives "light 12".
    /// </summary>
    static string Name(string prefix, int number) => prefix + number.ToString(CultureInfo.InvariantCulture);

    static bool TryNumber(string name, string prefix, out int number)
    {
        // Zeroed first because the out value must be set when StartsWith fails and TryParse never
        // runs. NumberStyles.Integer accepts surrounding spaces and a sign, so "light -2" gives
        // -2, while "lights 2" and "light x" fail.
        number = 0;
        return name.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(name.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }
}
