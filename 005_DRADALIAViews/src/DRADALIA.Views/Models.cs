using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using Environment = System.Environment;

namespace DRADALIA.Views;

/// <summary>
/// The .glb scenes: each is parsed once, and every instance is a copy that shares its one loaded form, with its own
/// transform.
/// Templates, and copies made while another thread was still loading, are freed at <see cref="Dispose"/>.
/// </summary>
public sealed class Models : IDisposable
{
    /// <summary>The resources, read for each model at its first use.</summary>
    private PluginSet _plugins;

    /// <summary>Every scene loaded, and the load's outcome once it has one.</summary>
    private readonly Dictionary<RecordId, Template> _templates;

    /// <summary>Each scene's bytes, parsed once, whole, on first use. See <see cref="Glb"/>.</summary>
    private readonly Dictionary<RecordId, Lazy<GlbScene>> _files;
    /// <summary>Copies made on the main thread while another thread loaded the scene, freed with the rest at <see cref="Dispose"/>.</summary>
    private readonly List<Node3D> _ownCopies;
    /// <summary>The window's own thread.</summary>
    private readonly int _mainThread;

    public Models(PluginSet plugins)
    {
        _plugins = plugins;
        _templates = [];
        _files = [];
        _ownCopies = [];
        _mainThread = Environment.CurrentManagedThreadId;
        // Seed 0 unless an initializer replaces it.
        BodyRolls = new Lcg(0);
        Scrolls = new();
    }

    /// <summary>The shared source of a body's random cycle roll.</summary>
    public IRandom BodyRolls { get; init; }
    /// <summary>Every hierarchy whose textures advance this window's clock, across every scene the window uses.</summary>
    public TextureScrolls Scrolls { get; }
    /// <summary>
    /// Copies one scene for a window, with the scene's own nodes and meshes, its materials shared with every instance,
    /// and its glTF animation.
    /// The load happens once per scene, on the thread that asks first.
    /// </summary>
    public Node3D Instantiate(RecordId scene) => Parsed(scene)?.Duplicate() as Node3D;

    /// <summary>Reads <paramref name="scene"/> into the cache without copying it to any tree, on the calling thread.</summary>
    public void Warm(RecordId scene)
    {
        // An actor record is not a scene itself: warming it warms its body and, if present, its
        // head.
        if (scene.Type == "actor")
        {
            if (_plugins.TryGet<ActorRecord>(scene) is not { } record)
                return;
            Warm(record.Scene);
            if (record.Head is { } head)
                Warm(head.Scene);
            return;
        }
        Parsed(scene);
    }

    /// <summary>
    /// The scene's parsed form: a duplicable template, loaded once for however many windows and threads ask.
    /// The first asker loads it, on its own thread; a later one on another thread waits for that load rather than
    /// starting its own, and asking on the window's own thread never blocks, loading its own copy if the load is
    /// still running.
    /// </summary>
    private Node3D Parsed(RecordId scene)
    {
        Template template;
        bool first;
        lock (_templates)
        {
            // Only the first asker, decided under the lock, loads; every later one finds this
            // Template.
            first = !_templates.TryGetValue(scene, out template);
            if (first)
                _templates[scene] = template = new();
        }
        if (first)
        {
            Node3D loaded = null;
            try
            {
                loaded = Load(scene);
            }
            finally
            {
                // Runs even when Load throws, so waiters never block forever; a failed load is
                // kept as null and never retried.
                template.Finish(loaded);
            }
            return loaded;
        }
        // Node is written before the volatile _done, so seeing Done true also makes Node visible
        // without the lock.
        if (template.Done)
            return template.Node;
        // Only other threads wait; the main thread loads its own copy instead, kept in _ownCopies
        // so Dispose frees it.
        if (Environment.CurrentManagedThreadId != _mainThread)
            return template.Wait();
        // This second load runs Load in full, so Scrolls.Add is called again for the scene.
        var copy = Load(scene);
        if (copy != null)
            lock (_ownCopies)
                _ownCopies.Add(copy);
        return copy;
    }

    /// <summary>
    /// Copies one actor for a window: the body scene, with the head scene its record names attached at the head's
    /// locator.
    /// Null when the body has no scene.
    /// </summary>
    public (Node3D Scene, ActorAnimator Driver)? InstantiateActor(
        ActorRecord actor, N64Material.Lighting lighting = N64Material.Lighting.Body, IRandom rolls = null,
        bool particles = true, ActorMotion motion = null)
    {
        if (Instantiate(actor.Scene) is not { } scene)
            return null;
        if (actor.Head is { } record && Instantiate(record.Scene) is { } head)
        {
            var socket = SceneNames.Locator(record.Locator);
            if (Nodes.FindAll<Node3D>(scene).FirstOrDefault(n => n.Name == (StringName)socket) is { } anchor)
                anchor.AddChild(head);
            else GD.PushWarning($"{actor.Scene} has no {socket} for its head.");
        }
        N64Material.SetLighting(scene, lighting);
        // With no motion or rolls given, each actor gets a fresh Lcg(0), so all of them start from
        // the same seed.
        var animator = motion == null
            ? ActorAnimator.Create(scene, actor, Glb(actor.Scene), rolls ?? new Lcg(0))
            : ActorAnimator.Create(scene, motion, Glb(actor.Scene));
        if (animator != null)
        {
            // As a child node, the animator's callback lives and is freed with the scene.
            scene.AddChild(new FrameCallback(animator.Update) { Name = nameof(ActorAnimator) });
            if (particles)
                animator.Particles = Particles?.For(actor, scene);
        }
        return (scene, animator);
    }

    /// <summary>Draws and advances a window's onscreen effects; unset, an actor's own effects are not drawn.</summary>
    public ParticlesView Particles { get; set; }

    /// <summary>Parses a scene's bytes, once; null when there are none.</summary>
    public GlbScene Glb(RecordId scene)
    {
        Lazy<GlbScene> lazy;
        lock (_files)
            if (!_files.TryGetValue(scene, out lazy))
                _files[scene] = lazy = new Lazy<GlbScene>(
                    () => _plugins.FindAsset(scene, "glb") is { } path ? GlbScene.Parse(File.ReadAllBytes(path)) : null,
                    LazyThreadSafetyMode.ExecutionAndPublication);
        return lazy.Value;
    }

    public void Dispose()
    {
        lock (_templates)
        {
            // A template still loading has no Node yet, so only finished ones are freed; failed
            // loads hold null.
            foreach (var template in _templates.Values.Where(t => t.Done))
                template.Node?.Free();
            _templates.Clear();
        }
        lock (_ownCopies)
        {
            foreach (var copy in _ownCopies)
                copy.Free();
            _ownCopies.Clear();
        }
        lock (_files)
        {
            // Touching Value on an uncreated Lazy would parse the file now, so only parsed files
            // are disposed.
            foreach (var file in _files.Values.Where(f => f.IsValueCreated))
                file.Value?.Dispose();
            _files.Clear();
        }
    }

    /// <summary>One scene, as loaded once: its outcome, which callers that lost the race to load it wait on.</summary>
    private sealed class Template
    {
        private volatile bool _done;

        public bool Done => _done;
        public Node3D Node { get; private set; }

        public void Finish(Node3D node)
        {
            lock (this)
            {
                Node = node;
                _done = true;
                Monitor.PulseAll(this);
            }
        }

        public Node3D Wait()
        {
            lock (this)
            {
                while (!_done)
                    Monitor.Wait(this);
                return Node;
            }
        }
    }

    /// <summary>One scene, as Godot loaded it. Null when none was found, or Godot would not load it.</summary>
    private Node3D Load(RecordId scene)
    {
        var glb = Glb(scene);
        if (glb == null)
        {
            GD.PushWarning($"No asset for {scene}.");
            return null;
        }
        if (!glb.HasBinaryChunk)
            // A scene without a binary chunk is built from its JSON nodes. See GlbFile.LoadNodes.
            return GlbFile.LoadNodes(glb, scene.ToString().Replace(':', '_').Replace('/', '_'));
        var node = GlbFile.Load(glb, out var error);
        if (node == null)
        {
            GD.PushWarning($"Godot couldn't load {scene}'s glTF.");
            return null;
        }
        // ':' and '/' are not allowed in Godot node names, so the record id is flattened.
        node.Name = scene.ToString().Replace(':', '_').Replace('/', '_');
        // Only scenes Godot loaded from a binary chunk register scrolls; the JSON-node path skips
        // this.
        Scrolls.Add(scene, glb.Extras);
        // Camera-facing planes are top level, so Godot's billboard mode can act from world space.
        foreach (var facing in Billboards.Facings(node))
            facing.TopLevel = true;
        return node;
    }
}
