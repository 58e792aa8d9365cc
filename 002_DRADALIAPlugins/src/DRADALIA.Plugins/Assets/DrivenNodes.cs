/*
 * Builds, for each named animation, the nodes its channels target, with each node's rest transform
 * filled in only for the paths those channels animate. Read walks each animation once, groups
 * channel paths by node index, then makes one DrivenNode per node. Parts no channel touches stay
 * null, so callers can tell driven from undriven.
 */
using System.Numerics;
using System.Text.Json;

namespace DRADALIA.Plugins.Assets;

/// <summary>One node an animation drives: where it is at rest, for each
/// channel of the clip that drives it. The rest pose is the node's own
/// transform.</summary>
public sealed record DrivenNode(string Node,
    Vector3? Translation, Quaternion? Rotation, Vector3? Scale);

/// <summary>The nodes a level's animations drive, by animation name.</summary>
public sealed class DrivenNodes
{
    /// <summary>
    /// Keyed by animation name; when two animations share a name, the later one in the file
    /// replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<DrivenNode>> _byAnimation;

    private DrivenNodes(Dictionary<string, IReadOnlyList<DrivenNode>> byAnimation)
        => _byAnimation = byAnimation;

    /// <summary>Every node one animation's channels drive.</summary>
    public IReadOnlyList<DrivenNode> Of(string animation)
        => _byAnimation.GetValueOrDefault(animation) ?? [];

    /// <summary>The nodes every animation in a descriptor drives.</summary>
    public static DrivenNodes Read(GlbReader file)
    {
        var document = file.Root;
        var byAnimation = new Dictionary<string, IReadOnlyList<DrivenNode>>();
        // Without either array nothing can be resolved, so an empty set is returned instead of
        // failing.
        if (!document.TryGetProperty("animations", out var animations)
            || !document.TryGetProperty("nodes", out var nodes)) return new(byAnimation);
        foreach (var animation in animations.EnumerateArray())
        {
            // Unnamed animations can't be looked up through Of, so they are skipped.
            if (!animation.TryGetProperty("name", out var nameElement)) continue;
            var name = nameElement.GetString();
            if (name is null) continue;
            // The set merges repeated channels on one path: two translation channels on node 4
            // give one entry.
            var paths = new Dictionary<int, HashSet<string>>();
            foreach (var channel in animation.GetProperty("channels").EnumerateArray())
            {
                var target = channel.GetProperty("target");
                // glTF lets a channel's target omit the node; such channels drive nothing here.
                if (!target.TryGetProperty("node", out var nodeElement)) continue;
                var node = nodeElement.GetInt32();
                if (!paths.TryGetValue(node, out var driven)) paths[node] = driven = [];
                driven.Add(target.GetProperty("path").GetString()!);
            }
            // Ordering by node index keeps the list independent of channel order.
            byAnimation[name] = [.. paths.OrderBy(p => p.Key).Select(p =>
                Driven(nodes[p.Key], p.Value))];
        }
        return new(byAnimation);
    }

    private static DrivenNode Driven(JsonElement node, HashSet<string> paths)
    {
        var name = node.TryGetProperty("name", out var given) ? given.GetString() ?? "" : "";
        return new(name,
            paths.Contains("translation") ? Vector(node, "translation", Vector3.Zero) : null,
            paths.Contains("rotation") ? Rotation(node) : null,
            paths.Contains("scale") ? Vector(node, "scale", Vector3.One) : null);
    }

    /// <summary>
    /// A missing property falls back to glTF's default: zero translation, unit scale.
    /// </summary>
    private static Vector3 Vector(JsonElement node, string key, Vector3 fallback)
        => node.TryGetProperty(key, out var value)
            ? new(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle()) : fallback;

    /// <summary>
    /// glTF stores rotation as x, y, z, w, the constructor's own order; absent means identity.
    /// </summary>
    private static Quaternion Rotation(JsonElement node)
        => node.TryGetProperty("rotation", out var r)
            ? new(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle())
            : Quaternion.Identity;
}
