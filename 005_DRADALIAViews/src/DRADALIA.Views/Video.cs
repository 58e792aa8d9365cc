using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Scenes;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Views;

/// Godot-bound renderers, one per display domain: viewports and asset folders built
/// from the headless domain's data participate in the live tree as Godot nodes.

/// Decodes the game's PNG assets into Godot textures.
public static class Png
{
    /// A decoded game PNG as a Godot image, or null when the file is no valid PNG.
    public static Image? Load(string path)
    {
        Image image = new Image();
        // A missing or unreadable file throws from File.ReadAllBytes; only a failed decode returns
        // null.
        if (image.LoadPngFromBuffer(File.ReadAllBytes(path)) != Error.Ok)
        {
            return null;
        }

        return image;
    }

    /// A decoded game PNG as a shared texture, or null when the file is no valid PNG.
    public static ImageTexture? Texture(string path)
    {
        Image? image = Load(path);
        // Each call builds a new texture; caching is left to the callers.
        return image == null ? null : ImageTexture.CreateFromImage(image);
    }
}

/// The running set's texture scrolls, per scene: the UV offsets a scene's own animations
/// move its materials through, re-captured per instance so concurrent copies of one scene
/// scroll independently and reproduce the recording from a fresh start.
public sealed class TextureScrolls
{
    private readonly Dictionary<RecordId, ScrollingTexture[]> _scenes = new Dictionary<RecordId, ScrollingTexture[]>();

    /// Remembers a scene's scrolling materials (no-op for scenes without any).
    public void Add(RecordId scene, SceneExtras extras)
    {
        // Scenes without scrolls are never stored, which is what makes Attach return null for
        // them.
        if (extras.Scrolling.Count == 0)
        {
            return;
        }

        lock (_scenes)
        {
            // ToArray stores the scene's scrolls as its own array; the lock covers only the
            // dictionary itself.
            _scenes[scene] = extras.Scrolling.ToArray();
        }
    }

    /// An instance scroll controller for one instance of a registered scene, or null
    /// when the scene has no scrolling materials: each material of the instance carrying
    /// one gets its own copy loaded for its load count, and the scroll itself re-captured
    /// per instance.
    public ScrollingScene? Attach(RecordId scene, Node instance)
    {
        ScrollingTexture[]? scrollings;
        lock (_scenes)
        {
            if (!_scenes.TryGetValue(scene, out scrollings))
            {
                return null;
            }
        }

        // One captured state per scroll, shared by its materials (which then scroll in
        // lockstep, as in the recording).
        Texture[] textures = scrollings.Select(s => new Texture(
            new TextureScroll(s.Width, s.Move), s.Loads)).ToArray();
        // Keyed by the shared material, so one used on several surfaces is copied once and
        // registered once with its scroll.
        var cloned = new Dictionary<Material, ShaderMaterial>();
        foreach (MeshInstance3D mesh in Nodes.FindAll<MeshInstance3D>(instance))
        {
            for (int i = 0; i < mesh.GetSurfaceOverrideMaterialCount(); i++)
            {
                // Only shader materials tagged with borg1 take part; all other surfaces keep their
                // materials untouched.
                if (!(mesh.GetSurfaceOverrideMaterial(i) is ShaderMaterial material) ||
                    !material.HasMeta("borg1"))
                {
                    continue;
                }

                int borg1 = material.GetMeta("borg1").AsInt32();
                // The first scroll with a matching borg1 wins. A material with no match keeps the
                // shared material.
                int index = Array.FindIndex(scrollings, s => s.Borg1 == borg1);
                if (index < 0)
                {
                    continue;
                }

                // The instance owns its materials, reset to the recording's first frame.
                if (!cloned.TryGetValue(material, out ShaderMaterial? instanceMaterial))
                {
                    cloned[material] = instanceMaterial = N64Material.Copy(material);
                    textures[index].Materials.Add(instanceMaterial);
                }

                // The instance's own copy replaces the override, so advancing this scroll never
                // moves other instances.
                mesh.SetSurfaceOverrideMaterial(i, instanceMaterial);
            }
        }

        return new ScrollingScene(textures);
    }

    /// One scroll's captured state and the shader materials scrolling through it.
    internal sealed class Texture
    {
        /// <summary>
        /// Starts at 0, so an offset of 0 is never pushed; the materials are first set when the
        /// offset changes.
        /// </summary>
        private int _shown;

        public Texture(TextureScroll scroll, int loads)
        {
            Scroll = scroll;
            Loads = loads;
            Materials = new List<ShaderMaterial>();
        }

        public TextureScroll Scroll { get; }
        public int Loads { get; }
        public List<ShaderMaterial> Materials { get; }

        /// Pushes the scroll's current offset into its materials, when it moved.
        public void Update()
        {
            if (Scroll.Offset == _shown)
            {
                return;
            }

            _shown = Scroll.Offset;
            foreach (ShaderMaterial material in Materials)
            {
                // The offset goes to the shader as a fraction of the width: 16 of 64 gives 0.25.
                N64Material.SetScroll(material, (float)Scroll.Offset / Scroll.Width);
            }
        }
    }
}

/// One running scene instance's texture scrolls, driven with its animation player.
public sealed class ScrollingScene
{
    private readonly TextureScrolls.Texture[] _textures;

    internal ScrollingScene(TextureScrolls.Texture[] textures)
    {
        _textures = textures;
    }

    /// Runs one frame of the instance's scrolls.
    public void Draw()
    {
        foreach (TextureScrolls.Texture texture in _textures)
        {
            // Load runs Loads times per frame, so a value of 2 advances two steps per Draw. Update
            // comes after all of them, so only the final offset is pushed.
            for (int i = 0; i < texture.Loads; i++)
            {
                texture.Scroll.Load();
            }

            texture.Update();
        }
    }
}

/// The running set's animation tracks, per scene: a scene's own animations read with its
/// animation player rather than the bright-rate retiming the cutscene pipeline applies.
/// Translation/rotation/scale tracks come from the scene resource when it carries any;
/// vertex tracks stay on their meshes' blend-shape weights.
public static class TransformTracks
{
    private sealed record Posed(
        Godot.NodePath Path,
        int Position,
        int Rotation,
        int Scale,
        Vector3? RestPosition,
        Quaternion? RestRotation,
        Vector3? RestScale);

    /// <summary>
    /// Built once per animation and kept while the animation lives. The driven list and the root
    /// seen on the first Apply for an animation decide its tracks from then on.
    /// </summary>
    private static readonly ConditionalWeakTable<Animation, List<Posed>> Posing =
        new ConditionalWeakTable<Animation, List<Posed>>();

    /// Node3D rotations the scene gave up on because they were never anything but
    /// degenerate: the base keeps the node's last good rotation, as N64 graphics
    /// microcodes skip degenerate rotation writes and keep the current loaded matrix,
    /// the node's scene-resource rest used to bleed through (bones at (0, 0, 0, 0)).
    private static readonly ConditionalWeakTable<Node3D, StrongBox<Quaternion>> Kept =
        new ConditionalWeakTable<Node3D, StrongBox<Quaternion>>();

    private static Quaternion KeptRotation(Node3D node)
    {
        // The box starts at identity, so a node that was degenerate from its first read is posed
        // with no rotation.
        StrongBox<Quaternion> box = Kept.GetValue(node, _ => new StrongBox<Quaternion>(Quaternion.Identity));
        // A zero determinant marks a degenerate basis, such as a zero scale or an all-zero
        // quaternion. The last good rotation is kept instead.
        if (node.Basis.Determinant() != 0f)
        {
            box.Value = node.Quaternion;
        }

        return box.Value;
    }

    /// Applies the animation's transform tracks to the matching nodes of the root tree.
    public static void Apply(AnimationPlayer player, DrivenNodes driven)
    {
        StringName name = player.AssignedAnimation;
        Node? root;
        // Leaves every node untouched when no animation is assigned, the assigned one is missing,
        // or the root node is not found.
        if (string.IsNullOrEmpty(name) || !player.HasAnimation(name) ||
            (root = player.GetNodeOrNull(player.RootNode)) == null)
        {
            return;
        }

        Animation animation = player.GetAnimation(name);
        double time = player.CurrentAnimationPosition;
        foreach (Posed track in Posing.GetValue(animation, _ => Find(animation, root, driven.Of(name))))
        {
            if (root.GetNodeOrNull<Node3D>(track.Path) is not { } node)
            {
                continue;
            }

            // A component without a track keeps its rest: the scene resource's when it
            // animates the node, else the node's own current transform, so a newly added
            // part holds its pose.
            Vector3 position = track.Position < 0
                ? track.RestPosition ?? node.Position
                : animation.PositionTrackInterpolate(track.Position, time);
            Quaternion rotation = track.Rotation < 0
                ? track.RestRotation ?? KeptRotation(node)
                : animation.RotationTrackInterpolate(track.Rotation, time);
            Vector3 scale = track.Scale < 0
                ? track.RestScale ?? node.Scale
                : animation.ScaleTrackInterpolate(track.Scale, time);
            // Scale applies in the node's local axes before the rotation.
            node.Transform = new Transform3D(new Basis(rotation) * Basis.FromScale(scale), position);
        }
    }

    /// The animation's translation/rotation/scale tracks, per scene-tree path.
    private static List<Posed> Find(
        Animation animation, Node root, IReadOnlyList<DrivenNode> driven)
    {
        var paths = new Dictionary<string, (int Position, int Rotation, int Scale)>();
        for (int track = 0; track < animation.GetTrackCount(); track++)
        {
            string path = animation.TrackGetPath(track).ToString();
            (int position, int rotation, int scale) = paths.TryGetValue(path, out var seen)
                ? seen
                : (-1, -1, -1);
            // A path with two tracks of one type keeps the later one. Other track types still
            // create the entry, with -1 for each component.
            paths[path] = animation.TrackGetType(track) switch
            {
                Animation.TrackType.Position3D => (track, rotation, scale),
                Animation.TrackType.Rotation3D => (position, track, scale),
                Animation.TrackType.Scale3D => (position, rotation, track),
                _ => (position, rotation, scale),
            };
        }

        var tracked = new Dictionary<string, Posed>();
        foreach ((string path, (int position, int rotation, int scale)) in paths)
        {
            // Without driven nodes, only paths with both rotation and scale tracks are posed.
            // Their position may still be -1 and fall back to the rest.
            if (rotation >= 0 && scale >= 0)
            {
                tracked[path] = new Posed(path, position, rotation, scale, null, null, null);
            }
        }

        if (driven.Count == 0)
        {
            // Scenes from before the scene records carried their rest pose: no transform
            // substitution, exactly as before.
            return tracked.Values.ToList();
        }

        // The scene resource addresses nodes by bare names; the assigned tracks only carry
        // scene-tree paths, matched here by name to the first shortest path.
        Dictionary<string, string>? byName = paths.Keys
            .GroupBy(p => p[(p.LastIndexOf('/') + 1)..])
            .ToDictionary(g => g.Key, g => g.MinBy(p => p.Length)!);
        foreach (DrivenNode pose in driven)
        {
            if (!byName.TryGetValue(pose.Node, out string? path))
            {
                // A driven node without a track of its own: resolve it by its own
                // name under the root, the first shortest holder.
                if (Nodes.FindAll<Node3D>(root).Where(n => n.Name == pose.Node).MinBy(n => root.GetPathTo(n).GetNameCount()) is not { } node)
                {
                    continue;
                }

                path = root.GetPathTo(node).ToString();
            }

            // Untracked components take the scene rest.
            (int position, int rotation, int scale) = paths.TryGetValue(path, out var seen)
                ? seen
                : (-1, -1, -1);
            // Skipped unless the pose supplies a rest for a component this path has no track for.
            if (!(pose.Translation != null && position < 0 ||
                pose.Rotation != null && rotation < 0 ||
                pose.Scale != null && scale < 0))
            {
                continue;
            }

            // Replaces any entry from the first pass. A rest is set only where the matching track
            // is missing.
            tracked[path] = new Posed(
                path, position, rotation, scale,
                position < 0 ? pose.Translation?.ToGodot() : null,
                rotation < 0 ? pose.Rotation is { } q ? new Quaternion(q.X, q.Y, q.Z, q.W) : null : null,
                scale < 0 ? pose.Scale?.ToGodot() : null);
        }

        return tracked.Values.ToList();
    }
}

/// The framework's UI images as Godot textures, decoded once per image for the whole
/// running set.
public sealed class UiImages
{
    private static readonly RecordId Band = RecordId.Hex("image", 452);
    /// <summary>
    /// The edges are used in the order top, bottom, left, right. The corners go top-left,
    /// top-right, bottom-right, bottom-left.
    /// </summary>
    private static readonly RecordId[] Edges = new[] { 451, 450, 448, 449 }
        .Select(i => RecordId.Hex("image", i)).ToArray();
    private static readonly RecordId[] Corners = new[] { 444, 445, 446, 447 }
        .Select(i => RecordId.Hex("image", i)).ToArray();

    private PluginSet _plugins;
    private readonly Dictionary<RecordId, Texture2D?> _textures;
    private readonly Dictionary<RecordId, Texture2D?> _plain;
    private readonly Dictionary<RecordId, Texture2D?> _feathered;

    public UiImages(PluginSet plugins)
    {
        _plugins = plugins;
        _textures = new Dictionary<RecordId, Texture2D?>();
        _plain = new Dictionary<RecordId, Texture2D?>();
        _feathered = new Dictionary<RecordId, Texture2D?>();
    }

    /// The image's decoded texture, or null when no asset backs it.
    public Texture2D? Get(RecordId image)
    {
        // A null result is cached too, so a missing asset is warned about once.
        if (!_textures.TryGetValue(image, out Texture2D? texture))
        {
            string? path = _plugins.FindAsset(image, "png");
            if (path != null)
            {
                texture = Png.Texture(path);
            }
            else
            {
                GD.PushWarning($"No asset for {image}.");
            }

            _textures[image] = texture;
        }

        return texture;
    }

    /// <summary>
    /// The image's texture with the given patches applied, cached per image.
    /// </summary>
    public Texture2D? Plain(RecordId image, IReadOnlyList<PlainImage.Patch> patches)
    {
        // Cached by image alone: the first call's patches decide the texture for that image,
        // whatever patches later calls pass. A null source is cached as null.
        if (_plain.TryGetValue(image, out Texture2D? cached))
        {
            return cached;
        }

        Image? source = Get(image)?.GetImage();
        if (source != null)
        {
            // Converted to Rgba8 so the byte array is four bytes per pixel in a known order for
            // the patches.
            source.Convert(Image.Format.Rgba8);
            int width = source.GetWidth();
            int height = source.GetHeight();
            byte[] data = source.GetData();
            PlainImage.Apply(data, width, height, patches);
            cached = ImageTexture.CreateFromImage(
                Image.CreateFromData(width, height, false, Image.Format.Rgba8, data));
        }

        return _plain[image] = cached;
    }

    /// <summary>
    /// The image's texture with its rect edges feathered, cached per image; the ramp
    /// comes from the edge art.
    /// </summary>
    public Texture2D? Feathered(RecordId image, int left, int top, int right, int bottom)
    {
        // As with Plain, the first call's edges decide the cached texture for the image.
        if (_feathered.TryGetValue(image, out Texture2D? cached))
        {
            return cached;
        }

        Image? source = Get(image)?.GetImage();
        if (source != null)
        {
            source.Convert(Image.Format.Rgba8);
            int width = source.GetWidth();
            int height = source.GetHeight();
            byte[] data = source.GetData();
            EdgeFeather.Apply(data, width, height, left, top, right, bottom, EdgeRamp());
            cached = ImageTexture.CreateFromImage(
                Image.CreateFromData(width, height, false, Image.Format.Rgba8, data));
        }

        return _feathered[image] = cached;
    }

    /// The left edge image's opacity along its top row, relative to its last pixel.
    private float[] EdgeRamp()
    {
        Image? data = Get(Edges[2])?.GetImage();
        if (data == null)
        {
            // Without edge art the ramp is a single fully opaque step.
            return new[] { 1f };
        }

        data.Convert(Image.Format.Rgba8);
        // Alphas are taken relative to the last pixel and capped at 1: with 0.5 at the end, 0.25
        // becomes 0.5.
        float full = data.GetPixel(data.GetWidth() - 1, 0).A;
        return Enumerable.Range(0, data.GetWidth()).Select(x => Math.Min(1f, data.GetPixel(x, 0).A / full)).ToArray();
    }

    /// <summary>
    /// The panel to draw around a band rect, sized by the edge art: the top and bottom
    /// edges' heights and the left and right edges' widths.
    /// </summary>
    public FeatheredPanel Around(ScreenRect band)
    {
        int Height(RecordId image) => Get(image)?.GetHeight() ?? 0;
        int Width(RecordId image) => Get(image)?.GetWidth() ?? 0;
        // Missing edge art gives a size of 0, and DrawPanel then skips every piece of that size.
        return new FeatheredPanel(band, Height(Edges[0]), Height(Edges[1]), Width(Edges[2]), Width(Edges[3]));
    }

    /// <summary>
    /// Draws a panel as its band, edge and corner pieces, each one rect of its own,
    /// tinted black at the given alpha.
    /// </summary>
    public void DrawPanel(CanvasItem canvas, FeatheredPanel panel, float alpha = 1f)
    {
        // The black tint keeps each texture's alpha, scaled by the given alpha, and draws every
        // piece in black.
        var tint = new Color(0, 0, 0, alpha);
        void Piece(RecordId image, Rect2 rect)
        {
            if (rect.Size.X > 0 && rect.Size.Y > 0 && Get(image) is { } texture)
            {
                canvas.DrawTextureRect(texture, rect, false, tint);
            }
        }

        ScreenRect band = panel.Band;
        float left = band.Left;
        float top = band.Top;
        float right = band.Right;
        float bottom = band.Bottom;
        Piece(Band, new Rect2(left, top, right - left, bottom - top));
        // The edges and corners lie outside the band: the top above it, the bottom below it, the
        // left and right beside it.
        Piece(Edges[0], new Rect2(left, top - panel.Top, right - left, panel.Top));
        Piece(Edges[1], new Rect2(left, bottom, right - left, panel.Bottom));
        Piece(Edges[2], new Rect2(left - panel.Left, top, panel.Left, bottom - top));
        Piece(Edges[3], new Rect2(right, top, panel.Right, bottom - top));
        Piece(Corners[0], new Rect2(left - panel.Left, top - panel.Top, panel.Left, panel.Top));
        Piece(Corners[1], new Rect2(right, top - panel.Top, panel.Right, panel.Top));
        Piece(Corners[2], new Rect2(right, bottom, panel.Right, panel.Bottom));
        Piece(Corners[3], new Rect2(left - panel.Left, bottom, panel.Left, panel.Bottom));
    }
}
