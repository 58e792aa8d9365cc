using System;
using System.Collections.Generic;
using DRADALIA.Plugins;
using Godot;
using System.Linq;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

// One chunk's scenery on screen: the placements plus the scene pieces that
// share its origin, so moving the chunk moves all of it together.
public sealed class ChunkScenery
{
    public ChunkEntry Chunk { get; }
    public Node3D Root { get; }
    public List<Node3D> Scenes { get; } = new();
    public List<ScrollingScene> Own { get; } = new();
    // Placements in map order; each keeps its map index, which the editor's object list refers to.
    public List<PlacedObject> Objects { get; } = new();
    // The chunk's screen pieces that turn to face the camera.
    public List<Node3D> Billboards { get; private set; } = new();

    private ChunkScenery(ChunkEntry chunk, Node3D root) { Chunk = chunk; Root = root; }

    public static ChunkScenery Load(PluginSet plugins, Models models, MapSetRecord set,
        ChunkEntry chunk, Func<SceneObject, bool> placed, Func<SceneObject, int>? model = null,
        bool particles = true)
    {
        var result = new ChunkScenery(chunk, new Node3D
        {
            Name = chunk.Name,
            Position = set.Origin(chunk.Row, chunk.Column).ToGodot(),
        });

        foreach (var id in new[] { chunk.Scene, chunk.AltScene }.OfType<RecordId>())
        {
            var node = models.Instantiate(id);
            if (node == null) continue;
            result.Root.AddChild(node);
            result.Scenes.Add(node);
            var scroll = models.Scrolls.Attach(id, node);
            if (scroll != null) result.Own.Add(scroll);
        }

        var scenery = new Node3D { Name = "Scenery" };
        result.Root.AddChild(scenery);
        // The chunk's own map: every scene object the caller lets through is placed.
        foreach (var instance in plugins.Get<MapRecord>(chunk.Map).Objects.OfType<SceneObject>())
            if (placed(instance))
                scenery.AddChild(result.Place(plugins, models, instance, model?.Invoke(instance) ?? 0, particles).Node);

        // ...then collect the pieces that face the camera, so the per-frame pass
        // only visits those instead of every piece.
        result.Billboards = DRADALIA.Views.Billboards.Facings(result.Root);
        return result;
    }

    // Builds one placement's node: each level's model is created hidden and shown later by the fade walk.
    private PlacedObject Place(PluginSet plugins, Models models, SceneObject o, int first, bool particles)
    {
        var orientation = o.Orientation();
        var node = new Node3D
        {
            Name = $"Object {o.Index}",
            Transform = new Transform3D(
                new Basis(new Quaternion(orientation.X, orientation.Y, orientation.Z, orientation.W))
                    * Basis.FromScale(o.Scale.ToGodot()), o.Position.ToGodot()),
        };
        var levels = new Level[Math.Min(o.Lods, o.Models.Count)];
        for (var l = 0; l < levels.Length; l++)
        {
            // The starting level is the map's choice (a spell orb shows its pickup at 0, its world model at
            // 1); additional levels keep their own order
            var entry = l == 0 && first < o.Models.Count ? o.Models[first] : o.Models[l];
            var instance = Instantiate(plugins, models, entry.Model, o.Flags, particles);
            if (instance is not (Node3D content, var animator)) continue;
            if (o.Flags.HasFlag(SceneObjectFlags.Tint) && o.Tint != default)
            {
                // the map's tint; actors keep their model's own colours
                if (entry.Model.Type != "actor")
                    N64Material.SetObjectTint(content, Godot.Color.Color8(o.Tint.R, o.Tint.G, o.Tint.B));
            }
            content.Visible = false;
            node.AddChild(content);
            var scene = entry.Model.Type == "actor"
                ? plugins.Get<ActorRecord>(entry.Model).Scene : entry.Model;
            levels[l] = new Level(content, models.Scrolls.Attach(scene, content)) { Animator = animator };
        }
        var placement = new PlacedObject(o, node, Root.Position, levels);
        Objects.Add(placement);
        return placement;
    }

    // A plain model, or an actor with its animator.
    private static (Node3D Content, ActorAnimator? Animator)? Instantiate(PluginSet plugins, Models models,
        RecordId model, SceneObjectFlags flags, bool particles)
    {
        if (model.Type != "actor")
        {
            var plain = models.Instantiate(model);
            if (plain == null) return null;
            return (plain, null);
        }
        // The matte flag lights the actor uniformly; otherwise it is shaded.
        var lighting = flags.HasFlag(SceneObjectFlags.Fullbright) ? N64Material.Lighting.Scenery
            : N64Material.Lighting.SceneObject;
        return models.InstantiateActor(plugins.Get<ActorRecord>(model), lighting, particles: particles);
    }

    // What a chunk's placements point at, as plugin ids: its scenes, and every model
    // its map's placements draw, so a check can ask without loading the 3D.
    public static IEnumerable<RecordId> Assets(PluginSet plugins, ChunkEntry chunk)
    {
        foreach (var id in new[] { chunk.Scene, chunk.AltScene }.OfType<RecordId>())
            yield return id;
        var map = plugins.TryGet<MapRecord>(chunk.Map);
        if (map == null) yield break;
        foreach (var model in map.Objects.OfType<SceneObject>()
            .SelectMany(o => o.Models.Take(Math.Max(o.Lods, 1))).Select(m => m.Model)
            .Distinct())
            yield return model;
    }

    // The per-object fade walk: each placement's shade from the view;
    // a level is updated only when its alpha changes.
    public void Fade(in Core.Scenes.SceneView view, Core.Scenes.ObjectDistance range)
    {
        Span<byte> alphas = stackalloc byte[3];
        foreach (var placement in Objects)
        {
            Core.Scenes.SceneObjectFade.Alphas(placement.Object, placement.Origin, view, alphas, range);
            for (var level = 0; level < placement.Levels.Length; level++)
            {
                var shown = placement.Levels[level];
                if (shown != null && shown.Alpha != alphas[level]) shown.Show(alphas[level]);
            }
        }
    }

    // The scrolling scene pieces drawn right now: the chunk's own, and every visible
    // object level's.
    public IEnumerable<ScrollingScene> Scrolling()
    {
        foreach (var scroll in Own) yield return scroll;
        foreach (var placement in Objects)
            foreach (var level in placement.Levels)
                if (level is { Alpha: > 0, Scrolling: { } scroll }) yield return scroll;
    }

    // Takes one placement out of the live scenery, for editing, together with
    // the billboards beneath it.
    public void Remove(int index)
    {
        var placement = Find(index);
        if (placement == null) return;
        Objects.Remove(placement);
        Billboards.RemoveAll(placement.Node.IsAncestorOf);
        placement.Node.QueueFree();
    }

    // The placement an object list row stands for, by its map index.
    public PlacedObject? Find(int index) => Objects.FirstOrDefault(p => p.Object.Index == index);
}

// One map object's pieces on screen, one per level.
public sealed class PlacedObject
{
    public PlacedObject(SceneObject o, Node3D node, Vector3 origin, Level[] levels)
    { Object = o; Node = node; Origin = origin.ToNumerics(); Levels = levels; }
    public SceneObject Object { get; }
    public Node3D Node { get; }
    public System.Numerics.Vector3 Origin { get; }
    public Level[] Levels { get; }
}

// One drawn level of a placement: a model or an actor.
public sealed class Level
{
    // The surfaces that fade: their own material, and its faded swap.
    private readonly (MeshInstance3D Mesh, int Surface, Material Opaque, Material Faded)[] _cutOuts;

    public Level(Node3D node, ScrollingScene? scrolling)
    {
        Node = node;
        Meshes = Nodes.FindAll<GeometryInstance3D>(node).ToArray();
        Scrolling = scrolling;
        _cutOuts = Nodes.FindAll<MeshInstance3D>(node)
            .SelectMany(mesh => Enumerable.Range(0, mesh.GetSurfaceOverrideMaterialCount())
                .Select(surface => (Mesh: mesh, Surface: surface, Opaque: mesh.GetSurfaceOverrideMaterial(surface)))
                .Where(s => s.Opaque != null && N64Material.Faded(s.Opaque) != null)
                .Select(s => (s.Mesh, s.Surface, s.Opaque, Faded: (Material)N64Material.Faded(s.Opaque)!)))
            .ToArray();
    }
    public Node3D Node { get; }
    public GeometryInstance3D[] Meshes { get; }
    public ScrollingScene? Scrolling { get; }
    // The body animation a living object plays; null
    // for plain models.
    public ActorAnimator? Animator { get; init; }
    public byte Alpha { get; private set; }

    // Applies a shade: hidden at 0, opaque at 255, and faded materials in between.
    public void Show(byte alpha)
    {
        Animator?.Particles?.Alpha = alpha;
        var cutOut = alpha is > 0 and < 255;
        if (cutOut != Alpha is > 0 and < 255)
            foreach (var (mesh, surface, opaque, faded) in _cutOuts)
                mesh.SetSurfaceOverrideMaterial(surface, cutOut ? faded : opaque);
        Node.Visible = alpha != 0;
        Alpha = alpha;
        var transparency = cutOut ? 1f - alpha / 255f : 0f;
        foreach (var geometry in Meshes) geometry.Transparency = transparency;
    }
}
