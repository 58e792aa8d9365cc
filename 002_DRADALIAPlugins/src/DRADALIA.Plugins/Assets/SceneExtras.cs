/*
 * Reads the extra data an imported GLB scene carries beside the glTF itself into one immutable
 * SceneExtras. Lists come from the scene's own extras object, pivots from the extras of individual
 * nodes, and light colours from the KHR_lights_punctual extension at the root. Read fills the
 * properties, whose setters are private init. A missing section leaves an empty list, an empty
 * pivot map, a null ambient and Mirrored false. SceneMesh.Read calls it once per GLB to learn
 * which textures scroll.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Assets;

/// <summary>
/// JSON property names looked up in scene, node and material extras, both here and in SceneMesh.
/// </summary>
public static class ExtrasKeys
{
    public const string ScrollingTextures = "scrollingTextures";
    public const string AmbientLight = "ambientLight";
    public const string ParticleEmitters = "particleEmitters";
    public const string StillAnimations = "stillAnimations";
    public const string Mirrors = "mirrors";
    public const string Transform = "transform";
    public const string Pivot = "pivot";
    public const string Billboard = "billboard";
    public const string Facing = "facing";
    public const string Borg6 = "borg6";
    public const string Length = "length";
    public const string Borg1 = "borg1";
    public const string Borg2Flags = "borg2Flags";
    public const string Width = "width";
    public const string Move = "move";
    public const string Loads = "loads";
    public const string Color = "color";
}

/// <summary>One texture of a scene that scrolls: the image, its width, the move byte and how many times the scene loads it per frame.</summary>
public sealed record ScrollingTexture(int Borg1, int Width, byte Move, int Loads);

/// <summary>An animation of a scene that moves no transform: only its length counts.</summary>
public sealed record StillAnimation(int Borg6, int Length);

/// <summary>What the importer writes into a GLB scene beside the glTF itself: the scene's own extras and the pivots its transform nodes carry.</summary>
public sealed class SceneExtras
{
    public IReadOnlyList<ScrollingTexture> Scrolling { get; private init; } = [];
    public IReadOnlyList<StillAnimation> StillAnimations { get; private init; } = [];
    public IReadOnlyList<Vector3> EmitterColors { get; private init; } = [];
    public IReadOnlyList<Vector3> LightColors { get; private init; } = [];
    /// <summary>
    /// Keyed by transform number, from nodes whose extras carry both a transform and a pivot; a
    /// later node with the same transform number overwrites an earlier one.
    /// </summary>
    public IReadOnlyDictionary<int, Vector3> Pivots { get; private init; } = new Dictionary<int, Vector3>();
    public Vector3? Ambient { get; private init; }
    public bool Mirrored { get; private init; }

    public static SceneExtras Read(GlbReader file)
    {
        var root = file.Root;
        // Falls back to a default JsonElement when the scene or its extras object is missing,
        // which is why each later lookup checks ValueKind before calling TryGetProperty.
        var extras = file.Scene is { } scene && scene.TryGetProperty("extras", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
        // A key that is absent or not an array yields the default enumerator, so that list comes
        // out empty rather than throwing.
        JsonElement.ArrayEnumerator list(string key) =>
            extras.ValueKind == JsonValueKind.Object && extras.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : default;

        var pivots = new Dictionary<int, Vector3>();
        if (root.TryGetProperty("nodes", out var nodes))
            foreach (var node in nodes.EnumerateArray())
                if (node.TryGetProperty("extras", out var own) && own.ValueKind == JsonValueKind.Object
                    && own.TryGetProperty(ExtrasKeys.Transform, out var transform) && own.TryGetProperty(ExtrasKeys.Pivot, out var pivot))
                    pivots[transform.GetInt32()] = Vector(pivot);

        // One colour per punctual light, in the extension's order; a light with no color counts as
        // white (1, 1, 1).
        var lights = root.TryGetProperty("extensions", out var extensions)
            && extensions.TryGetProperty("KHR_lights_punctual", out var punctual) && punctual.TryGetProperty("lights", out var l)
            ? l.EnumerateArray().Select(light => light.TryGetProperty(ExtrasKeys.Color, out var c) ? Vector(c) : Vector3.One).ToList() : [];

        return new SceneExtras
        {
            Scrolling = list(ExtrasKeys.ScrollingTextures).Select(s => new ScrollingTexture(
                s.GetProperty(ExtrasKeys.Borg1).GetInt32(), s.GetProperty(ExtrasKeys.Width).GetInt32(),
                s.GetProperty(ExtrasKeys.Move).GetByte(), s.GetProperty(ExtrasKeys.Loads).GetInt32())).ToList(),
            StillAnimations = list(ExtrasKeys.StillAnimations).Select(s => new StillAnimation(
                s.GetProperty(ExtrasKeys.Borg6).GetInt32(), s.GetProperty(ExtrasKeys.Length).GetInt32())).ToList(),
            EmitterColors = list(ExtrasKeys.ParticleEmitters).Select(s => Vector(s.GetProperty(ExtrasKeys.Color)[0])).ToList(),
            LightColors = lights,
            Pivots = pivots,
            Ambient = extras.ValueKind == JsonValueKind.Object && extras.TryGetProperty(ExtrasKeys.AmbientLight, out var ambient) ? Vector(ambient) : null,
            Mirrored = extras.ValueKind == JsonValueKind.Object && extras.TryGetProperty(ExtrasKeys.Mirrors, out var mirrors) && mirrors.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>
    /// Takes the first three numbers of an array as x, y, z; any further elements are ignored.
    /// </summary>
    static Vector3 Vector(JsonElement xyz) => new(xyz[0].GetSingle(), xyz[1].GetSingle(), xyz[2].GetSingle());
}
