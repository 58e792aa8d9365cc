using System.Linq;
using Godot;
using DRADALIA.Plugins.Assets;
using GltfNodeJson = global::System.Text.Json.JsonElement;

namespace DRADALIA.Views;

/// <summary>Godot's image of one asset source.</summary>
public static class GlbFile
{
    /// <summary>
    /// The animation rate a baked scene plays at: DRADALIA's own, rather than the glTF default of 30.
    /// </summary>
    public const float BakeFps = 60;

    /// <summary>Loads an DRADALIA-baked scene, or null when Godot rejects the file.</summary>
    public static Node3D Load(GlbScene glb, out Error error)
    {
        GltfDocument document = new();
        GltfState state = new();
        error = document.AppendFromBuffer(glb.Bytes, "", state);
        if (error is not Error.Ok)
            return null;
        // GenerateScene can return a root that isn't a Node3D. That counts as a failure, so the
        // caller gets an error code along with the null.
        if (document.GenerateScene(state, BakeFps) is not Node3D scene)
        {
            error = Error.Failed;
            return null;
        }
        // The materials are replaced only after the scene exists, because Apply walks its mesh
        // instances.
        N64Material.Apply(glb.Reader.Root, state, scene);
        return scene;
    }

    /// <summary>
    /// Builds a scene's node tree directly from its glTF JSON, with each node's own local transform.
    /// This is the fallback for a scene that carries no binary chunk.
    /// </summary>
    public static Node3D LoadNodes(GlbScene glb, string name)
    {
        Node3D root = new() { Name = name };
        var json = glb.Reader.Root;
        // A file with no nodes gives an empty root named as asked.
        if (!json.TryGetProperty("nodes", out var nodes))
            return root;
        // With no "scene" entry, scene 0 is used. A missing or out-of-range "scenes" entry leaves
        // the root with no children.
        var scenes = json.TryGetProperty("scene", out var defaultScene) ? defaultScene.GetInt32() : 0;
        if (json.TryGetProperty("scenes", out var scenesArray) && scenes < scenesArray.GetArrayLength()
            && scenesArray[scenes].TryGetProperty("nodes", out var top))
            foreach (var index in top.EnumerateArray())
                root.AddChild(Build(nodes, index.GetInt32()));
        // Owner is set only once the whole tree is built. Godot packs or saves only the nodes
        // owned by the root.
        foreach (var node in Nodes.FindAll<Node>(root))
            if (node != root)
                node.Owner = root;
        return root;
    }

    /// <summary>One glTF node as a <see cref="Node3D"/>, with its transform and children.</summary>
    private static Node3D Build(GltfNodeJson nodes, int index)
    {
        var json = nodes[index];
        // This is only called after TryGetProperty has found the key, because GetProperty throws
        // on a missing one.
        float[] Floats(string key) => json.GetProperty(key).EnumerateArray().Select(e => e.GetSingle()).ToArray();
        Node3D node = new()
        {
            Name = (json.TryGetProperty("name", out var name) ? name.GetString() : null) ?? $"node {index}",
        };
        if (json.TryGetProperty("matrix", out _))
        {
            // The matrix's fourth row (m[3], m[7], m[11], m[15]) is never read, so the transform
            // is taken as affine.
            float[] m = Floats("matrix"); // Column-major: an X axis, a Y axis, a Z axis, then the origin.
            node.Transform = new(
                new(new(m[0], m[1], m[2]), new(m[4], m[5], m[6]), new(m[8], m[9], m[10])),
                new(m[12], m[13], m[14]));
        }
        else
        {
            Basis basis = Basis.Identity;
            if (json.TryGetProperty("rotation", out _))
            {
                float[] q = Floats("rotation");
                // glTF stores a quaternion as x, y, z, w, which is the order Godot's constructor
                // takes.
                basis = new(new Quaternion(q[0], q[1], q[2], q[3]));
            }
            if (json.TryGetProperty("scale", out _))
            {
                float[] s = Floats("scale");
                // Rotation times scale applies the scale first, as glTF's translation * rotation *
                // scale does.
                basis = basis * Basis.FromScale(new(s[0], s[1], s[2]));
            }
            var origin = json.TryGetProperty("translation", out _) ? Floats("translation") : [0f, 0f, 0f];
            node.Transform = new(basis, new(origin[0], origin[1], origin[2]));
        }
        // Each child index is built as a new node, recursing down the hierarchy.
        if (json.TryGetProperty("children", out var children))
            foreach (var child in children.EnumerateArray())
                node.AddChild(Build(nodes, child.GetInt32()));
        return node;
    }
}
