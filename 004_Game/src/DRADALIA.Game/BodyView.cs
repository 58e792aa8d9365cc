using System.Collections.Generic;
using System.Linq;
using Vector3 = System.Numerics.Vector3;
using Godot;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Lights;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using Mat = DRADALIA.Views.N64Material;

namespace DRADALIA.Game;

/// <summary>
/// A body in the world, another actor and the player alike. It resolves the body's look
/// into a playing model, sits it where the body stands, faces it the way the body
/// faces, and hangs its shadow on the ground. One thing, so each body means one node.
/// </summary>
public abstract partial class BodyView : Node3D
{
    private Level? _model;
    private Node3D? _turn;
    // What the builder is at with the body's model, until the loop takes it. One per
    // request: the model is mutable and belongs to neither thread alone while it's up.
    private PendingBody? _pending;

    /// <summary>The body it stands for.</summary>
    public Body? Body { get; }

    /// <summary>The model within the shadow, inside the turn that shows it.</summary>
    protected Node3D? Model => _model?.Node;

    /// <summary>The model's playing motion, if it carries animation - else a static one.</summary>
    public IActorMotion Motion { get; private set; } = IActorMotion.Still;

    private readonly ShadowDecal? _shadow;
    private readonly Models _models;
    private GeometryInstance3D[]? _meshes;
    private Vector3? _last;
    private readonly (HeldModel Model, Level View, List<Node3D> Bills)?[] _held = new (HeldModel, Level, List<Node3D>)?[3];

    /// <summary>A model being built off the loop, and the motion it plays meanwhile.</summary>
    private sealed class PendingBody : IActorMotion, IRootMotion
    {
        /// <summary>
        /// The motion played while building, or none when the model is static.
        /// </summary>
        private readonly ActorMotion? _motion;
        /// <summary>
        /// Volatile because it is set on the builder's thread and read on the loop through Done
        /// without the lock.
        /// </summary>
        private volatile bool _done;
        private bool _abandoned;

        public PendingBody(ActorRecord actor, ActorMotion? motion)
        { _motion = motion; Actor = actor; }

        public ActorRecord Actor { get; }
        /// <summary>Whether it plays a motion while it's built.</summary>
        public bool Plays => _motion is not null;
        public (Node3D Node, ActorAnimator? Animator)? Built { get; set; }
        public bool Done => _done;
        /// <summary>The view took it, so abandoning leaves it be.</summary>
        public bool Taken { get; set; }

        /// <summary>The request is done, built or not. Frees the model if nobody came for it.</summary>
        public void Finish((Node3D Node, ActorAnimator? Animator)? built)
        {
            // Finish and Abandon share this lock, so the model is freed exactly once, by whichever
            // of the two runs second.
            lock (this)
            {
                Built = built;
                _done = true;
                if (_abandoned) built?.Node.Free();
            }
        }

        /// <summary>The body is gone. Whatever's up is freed - as soon as it's done, or now.</summary>
        public void Abandon()
        {
            lock (this)
            {
                _abandoned = true;
                // A node the view has taken now belongs to the view and is never freed here.
                if (_done && !Taken) Built?.Node.Free();
            }
        }

        /// <summary>
        /// Set by TakeBuilt once the model is attached. Until then, Tick falls back to the pending
        /// motion.
        /// </summary>
        public ActorAnimator? Animator { get; set; }
        /// <summary>
        /// These are read only when Motion is this block, which happens only when a motion exists.
        /// </summary>
        public int StateLength => _motion!.StateLength;
        public int Frame => _motion!.Frame;
        public bool Entered => _motion!.Entered;

        /// <summary>The animator's tick once it's up, else the motion's.</summary>
        public float Tick(int request) => Animator?.Tick(request) ?? _motion!.Tick(request);
    }

    /// <param name="builder">
    /// Where this body's model is built and skinned - off the game loop, which takes it
    /// once it's done. No builder means it's built here, at once.
    /// </param>
    protected BodyView(string name, Body body, EntityBody look, PluginSet plugins,
        Models models, Texture2D shadow, ChunkBuilder? builder = null)
    {
        Body = body;
        Name = name;
        _models = models;
        // An actor that isn't found leaves the view without a model. The shadow is still made.
        if (plugins.TryGet<ActorRecord>(look.Actor) is {} actor)
        {
            // Only a GLB scene goes to the builder. Everything else is built here, at once.
            var glb = builder is null ? null : models.Glb(actor.Scene);
            if (glb is not null) Build(actor, glb, models, builder);
            else if (models.InstantiateActor(actor, N64Material.Lighting.Body, models.BodyRolls) is (var node, var animator))
            {
                Attach(node, animator);
                if (animator is not null) Motion = animator;
            }
        }
        if (shadow is not null)
        {
            _shadow = new ShadowDecal(shadow);
            AddChild(_shadow);
            // Where it falls, however the body bobs - so a shrunken body's lands where
            // its feet are, at its own shadow's height, not its point's.
            _shadow.TopLevel = true;
        }
        // The body's position moves at the physics tick, in discrete steps - smooth those
        // out to the frame the body is drawn on.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
    }

    /// <summary>A view without a body.</summary>
    protected BodyView() => Body = null;

    /// <summary>Lifts the finished build out of the pending block, and sits it down.</summary>
    public void TakeBuilt()
    {
        // Does nothing until the builder has finished.
        if (_pending is not { Done: true } pending) return;
        _pending = null;
        // A failed build comes back as null. The view stays without a model, and the request is
        // dropped.
        if (pending.Built is not var (node, animator)) return;
        // Marks the node as the view's, so a later Abandon leaves it alone.
        pending.Taken = true;
        Attach(node, animator);
        // Placed at once, so it doesn't stand at the origin for a frame.
        Sync();
        // Its emitters, and the animator that takes the motion over from here.
        if (animator is not null && pending.Plays)
        {
            animator.Particles = _models.Particles?.For(pending.Actor, node);
            pending.Animator = animator;
        }
    }

    /// <summary>The body is gone before its model is - whatever it had up is taken down.</summary>
    public void AbandonBuilt()
    {
        _pending?.Abandon();
        _pending = null;
    }

    /// <summary>Hands the build off and takes it when it's done - the model, or the record without one.</summary>
    private void Build(ActorRecord actor, GlbScene glb, Models models, ChunkBuilder builder)
    {
        // Before the build is asked for, so the motion it eventually reports has a solver
        // behind it. None for a model that plays nothing.
        var motion = ActorAnimator.Animated(glb) ? ActorAnimator.MotionFor(actor, glb, models.BodyRolls) : null;
        var pending = _pending = new PendingBody(actor, motion);
        // While building, the body reports the pending block's motion. The animator takes over
        // once TakeBuilt sets it.
        if (motion is not null) Motion = pending;
        // Runs off the loop. Finish is in a finally block, so the request always completes even
        // when instantiation throws, and then it completes with nothing built.
        builder.Build(() =>
        {
            (Node3D, ActorAnimator?)? built = null;
            try { built = models.InstantiateActor(actor, N64Material.Lighting.Body, null, false, motion); }
            finally { pending.Finish(built); }
        });
    }

    /// <summary>A built body, under the one that faces it - which the view turns alone.</summary>
    private void Attach(Node3D node, ActorAnimator? animator)
    {
        // The body's scale is set once, on the turn node. Sync rotates only this node, never the
        // model under it.
        _turn = new Node3D { Scale = Godot.Vector3.One * Body!.Scale };
        _turn.AddChild(node);
        AddChild(_turn);
        ShadowDecal.MarkBody(node);
        _model = new Level(node, null) { Animator = animator };
        // The mesh list is rebuilt on next use, so it includes the new model.
        _meshes = null;
        if (animator is not null) animator.Driven = true;
    }

    /// <summary>Where the body is, and the way it faces - the way its own geometry does.</summary>
    public virtual void Sync()
    {
        // Halfway to a short step, straight to a long one - so a jump in place doesn't glide.
        var at = Body!.Sphere.Position - new Vector3(0, Body.Sphere.Radius, 0);
        // The position is the feet: the sphere's centre lowered by its radius. A step from (0,0,0)
        // to (0,0,0.8) has squared length 0.64, so it is drawn at (0,0,0.4). A step of 2 lands
        // straight on the new spot. Modern movement never halves.
        Position = (_last is { } before && Body.Movement != MovementMode.Modern
            && Vector3.DistanceSquared(before, at) <= 1f ? (before + at) / 2 : at).ToGodot();
        _last = at;
        // A heading of (1, 0) turns the body by π/2.
        if (_turn is not null) _turn.Rotation = new Godot.Vector3(0, Mathf.Atan2(Body.Heading.X, Body.Heading.Y), 0);
    }

    /// <summary>Its light off the world's lights at the body, in the map it stands in - or as a party body's.</summary>
    public void Light(WorldLights lights, ChunkStreamer chunks, bool party = false, float tint = 0f)
    {
        // No light for a body that has no model yet.
        if (_model is null) return;
        var at = Body!.Sphere.Position;
        Mat.SetLights(Meshes, lights.ForBody(at, chunks.MapAt(at), party, tint));
    }

    /// <summary>Every mesh under the body - the body and its held models, the ones it lights and reveals.</summary>
    protected IReadOnlyList<GeometryInstance3D> Meshes =>
        _meshes ??= _model is null ? [] : [.. _model.Meshes, .. _held.Where(h => h is not null).SelectMany(h => h!.Value.View.Meshes)];

    /// <summary>
    /// Keeps a held model at each locator, rebuilt where it has changed: the old one is
    /// freed and the new one hangs under the locator's node, lit and faded as the body is.
    /// </summary>
    protected void Hold(IReadOnlyList<HeldModel?> held)
    {
        // All three slots are visited every time. Slots past the end of the list given are
        // cleared.
        for (int p = 0; p < _held.Length; p++)
        {
            var wanted = p < held.Count ? held[p] : null;
            // An empty slot changes only when a model is wanted. A filled slot changes when the
            // wanted model differs from the one it has.
            if (_held[p] is not { } have ? wanted is not null : have.Model != wanted)
            {
                // QueueFree, so the old node goes at the end of the frame.
                if (_held[p] is { } freed) freed.View.Node.QueueFree();
                _held[p] = null;
                _meshes = null;
                // With no attachment node, or a scene that makes nothing, the slot stays empty,
                // and the next call tries again.
                if (wanted is { } model && Attachment(model.Locator) is { } hand &&
                    _models.Instantiate(model.Scene) is { } prop)
                {
                    Mat.SetLighting(prop, N64Material.Lighting.Body);
                    ShadowDecal.MarkBody(prop);
                    hand.AddChild(prop);
                    var view = new Level(prop, _models.Scrolls.Attach(model.Scene, prop));
                    // Attachment finds nothing without a model, so the model is present here.
                    view.Show(_model!.Alpha);  // the new model at the body's fade
                    _held[p] = (model, view, Billboards.Facings(prop));
                }
            }
            // Lifted above the node it hangs from by the model's raise, once it's in the tree.
            if (_held[p] is { } placed && placed.Model.Raise != 0)
            {
                // This is the held model's own node. Its parent is the attachment node it hangs
                // from.
                var hand = placed.View.Node;
                // It is placed again on every call, in global space, and waits until it has joined
                // the tree.
                if (hand.IsInsideTree() && hand.GetParent() is Node3D bone)
                    hand.GlobalPosition = bone.GlobalPosition + new Godot.Vector3(0, placed.Model.Raise, 0);
            }
        }
    }

    /// <summary>Turns each held model's billboards to the eye.</summary>
    public void FaceHeld(Godot.Vector3 eye)
    {
        foreach (var h in _held)
            if (h is { Bills.Count: > 0 } held && held.View.Node.IsInsideTree())
                Billboards.Face(held.Bills, eye, Godot.Vector3.One);
    }

    /// <summary>Draws the scrolling of each visible held model.</summary>
    public void ScrollHeld()
    {
        foreach (var h in _held)
            if (h is { View.Node.Visible: true } held)
                held.View.Scrolling?.Draw();
    }

    /// <summary>Puts the level's colour shading on each held model.</summary>
    public void TintHeld(Godot.Color scenery)
    {
        foreach (var h in _held)
            if (h is not null) N64Material.SetSceneTint(h.Value.View.Node, scenery);
    }

    /// <summary>The node within the model that a locator holds a model at - its attachment
    /// node, else the locator itself, and none if the model has neither.</summary>
    private Node3D? Attachment(int locator)
    {
        if (Model is not { } model) return null;
        // The model's own node, never a nested locator's node of the same name.
        var nodes = Nodes.FindAll<Node3D>(model);
        // The attachment node is preferred over the locator. At most one locator on the path up,
        // the node included, rules out nodes of the same name inside nested locators.
        return nodes.FirstOrDefault(n => n.Name == SceneNames.Attachment(locator) &&
                                         LocatorsAbove(n, model) <= 1) ??
               nodes.FirstOrDefault(n => n.Name == SceneNames.Locator(locator) &&
                                         LocatorsAbove(n, model) <= 1);
    }

    /// <summary>How many locators a node is under. Itself included.</summary>
    private static int LocatorsAbove(Node node, Node root)
    {
        var count = 0;
        // The root itself is not counted. A node outside the root is walked up to the top of the
        // tree.
        for (Node? at = node; at is not null && at != root; at = at.GetParent())
            if (SceneNames.TryLocator(at.Name.ToString(), out _)) count++;
        return count;
    }

    /// <summary>Fades the body by its distance from the aim, or hides it, and its held models with it.</summary>
    protected (byte Alpha, float Gap) Fade(Vector3 aim, bool hidden = false, float distance = 20f, byte bodyAlpha = 255)
    {
        var gap = Vector3.Distance(aim, Body!.Sphere.Position);
        // BodyAlpha giving nothing counts as fully faded.
        var faded = BodyShadow.BodyAlpha(distance, gap, bodyAlpha) ?? 0;
        // When hidden, the models show 0, but the alpha returned is still the distance fade.
        var dimmed = hidden ? (byte)0 : faded;
        _model?.Show(dimmed);
        // Held models take the same alpha.
        foreach (var h in _held)
            if (h is not null) h.Value.View.Show(dimmed);
        return (faded, gap);
    }

    /// <summary>Starts or stops the emitters bound to the body's animator.</summary>
    protected void StartsEmitters(bool starting)
    {
        // Does nothing without a model, an animator, or bound emitters.
        if (_model?.Animator?.Particles is { } bound) bound.Starting = starting;
    }

    /// <summary>Draws the body's shadow where it falls.</summary>
    protected void PlaceShadow(CollisionWorld world, byte? alpha) =>
        _shadow?.Place(world, Body!.Sphere, alpha);
}
