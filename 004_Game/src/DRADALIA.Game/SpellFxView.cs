using System;
using System.Collections.Generic;

using Godot;

using DRADALIA.Core.Combat;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Particles;

using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

using DRADALIA.Views;

namespace DRADALIA.Game;

// The renderable behind a combat's spell FX.
//
// A spell FX is a scene, or a flying actor's own model. Each is instantiated the first time
// "Started" or "Motion" asks for it and freed on "Ended"; `Sync` moves, tints, faces and
// lights every one that is shown, and `Draw` draws their scrolling surfaces.

/// <summary>
/// The renderable behind a spell's FX, one per combat's.
/// </summary>
public partial class SpellFxView : Node3D, ISpellFxHost
{
    /// <summary>
    /// One per shown visual. It holds the node, its lights, its billboards and, for an actor, its
    /// animator.
    /// </summary>
    private sealed class Shown
    {
        public Shown(Node3D node, SceneExtras extras)
        {
            Node = node;
            Lights = new OwnLights(node, extras);
            Facings = Billboards.Facings(node);
        }

        public Node3D Node { get; }
        public OwnLights Lights { get; }
        public List<Node3D> Facings { get; }
        public ActorAnimator Animator { get; init; }

        /// <summary>
        /// The per-face tints under a scene -- null for an actor.
        /// </summary>
        public Level Level { get; init; }

        /// <summary>
        /// Its scrolling surfaces, if any.
        /// </summary>
        public ScrollingScene Scrolling { get; set; }

        /// <summary>
        /// The anchor its particles come out of, for `Emitting` -- null for the actor that
        /// has none.
        /// </summary>
        public IParticleAnchor Anchor { get; set; }

        /// <summary>
        /// The caster's head at last sight, in Godot space.
        /// </summary>
        public Vector3 Head { get; set; }
    }

    private readonly PluginSet _plugins;
    private readonly Models _models;
    private readonly ParticlesView _particles;
    private readonly Func<Combatant, CombatantView> _bodies;

    private readonly Dictionary<SpellFxVisual, Shown> _shown = new();

    public SpellFxView(
        PluginSet plugins,
        Models models,
        ParticlesView particles,
        Func<Combatant, CombatantView> bodies)
    {
        Name = "SpellFx";
        _plugins = plugins;
        _models = models;
        _particles = particles;
        _bodies = bodies;
    }

    // Godot constructs one itself, with no plugins to hand it -- an empty set.
    public SpellFxView() : this(PluginSet.Load([]), null, null, _ => null)
    {
    }

    /// <summary>
    /// This creates the FX on first use. It is null if nothing could be made, or for a scene, which
    /// has no animator.
    /// </summary>
    public IActorMotion Motion(SpellFxVisual visual) => Show(visual)?.Animator;

    public bool Emitting(SpellFxVisual visual)
    {
        return
            _particles is not null
            && _shown.TryGetValue(visual, out var entry)
            && entry.Anchor is { } anchor
            && _particles.Head.HasEmitters(anchor);
    }

    public void Started(SpellFxVisual visual) => Show(visual);

    public void Ended(SpellFxVisual visual)
    {
        // Ending an unknown or already ended visual does nothing. Particles stop before the node
        // is queued for freeing.
        if (!_shown.Remove(visual, out var entry)) return;

        if (entry.Anchor is { } anchor) _particles?.Head.Stop(anchor);

        entry.Node.QueueFree();
    }

    public void Sync(float fade, Vector3 eye)
    {
        // Snapped to eight bits per channel.
        var luminance = (int)(fade * 255) / 255f;

        foreach (var (visual, entry) in _shown)
        {
            if (visual.IsActor)
            {
                entry.Node.Position = visual.Position.ToGodot();
            }
            else
            {
                // When the caster's body or head is unavailable, the last head seen stays in
                // place.
                var head = _bodies(visual.Owner)?.Locator(LocatorLimb.Head);

                if (head is { } at) entry.Head = at.ToGodot();

                entry.Node.Position = entry.Head;

                // A scene not showing is keyed to alpha zero.
                entry.Level?.Show(visual.Showing ? visual.Alpha : (byte)0);
            }

            N64Material.SetSceneTint(entry.Node, new Color(luminance, luminance, luminance));
            Billboards.Face(entry.Facings, eye);
            entry.Lights.Apply();
        }
    }

    // Every frame, for the scrolling surfaces of every visible FX.
    public void Draw()
    {
        foreach (var entry in _shown.Values)
        {
            // Hidden FX skip their scrolling surfaces.
            if (!entry.Node.Visible) continue;

            entry.Scrolling?.Draw();
        }
    }

    public void Clear()
    {
        foreach (var entry in _shown.Values)
        {
            if (entry.Anchor is { } anchor) _particles?.Head.Stop(anchor);

            entry.Node.QueueFree();
        }

        // The map is emptied only after every node has been queued for freeing.
        _shown.Clear();
    }

    private Shown Show(SpellFxVisual visual)
    {
        // Show is idempotent, so Started and Motion for one visual share a single instance.
        if (_shown.TryGetValue(visual, out var existing)) return existing;

        Shown entry;

        if (!visual.IsActor)
        {
            var node = _models.Instantiate(visual.Id);

            // A failure is not cached, so a later call tries again.
            if (node is null) return null;

            entry = new Shown(node, _models.Glb(visual.Id).Extras) { Level = new Level(node, null) };
            entry.Scrolling = _models.Scrolls.Attach(visual.Id, node);
            // Before any head is seen, the visual's own position stands in for it.
            entry.Head = (_bodies(visual.Owner)?.Locator(LocatorLimb.Head) ?? visual.Position).ToGodot();
        }
        else
        {
            var actor = _plugins.TryGet<ActorRecord>(visual.Id);

            if (actor is null) return null;

            var instantiated = _models.InstantiateActor(
                actor, N64Material.Lighting.Own, null, true, null);

            if (instantiated is null) return null;

            var (node, animator) = instantiated.Value;

            entry = new Shown(node, _models.Glb(actor.Scene).Extras)
            {
                Animator = animator
            };
            entry.Scrolling = _models.Scrolls.Attach(actor.Scene, node);

            // Only an actor spawned as a spell FX is driven from here, with its particles
            // flowing between the caster and the other combatant.
            if (animator is not null)
            {
                animator.Driven = true;
                animator.Particles = _particles?.For(
                    actor, node, _bodies(visual.Owner)?.Anchor, _bodies(visual.Other)?.Anchor);

                entry.Anchor = animator.Particles?.Anchor;

                animator.Motion.Made();
            }
        }

        AddChild(entry.Node);
        entry.Node.Position = visual.Position.ToGodot();

        return _shown[visual] = entry;
    }
}
