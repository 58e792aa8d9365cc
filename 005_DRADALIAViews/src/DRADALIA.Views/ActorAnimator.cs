using System;
using System.Linq;
using Godot;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

/// <summary>
/// A body's animation on screen: its state machine's motion, with the scene posed at the machine's state and clock after
/// every tick, so never before the first. Driven, its owner ticks it; otherwise it ticks itself at the game's rate, each frame.
/// </summary>
public sealed class ActorAnimator : IActorMotion
{
    /// <summary>The game's ticks a second, and the rate a baked clip is sampled at.</summary>
    private const double TicksPerSecond = SceneNames.AnimationSamplesPerSecond;

    private readonly AnimationPlayer? _player;
    private readonly DrivenNodes _driven;
    private readonly Node3D? _root;
    private readonly Vector3 _pivot;
    private double _fraction;

    private ActorAnimator(Node3D scene, ActorMotion motion, GlbScene glb)
    {
        Motion = motion;
        _driven = glb.Driven;
        _player = Nodes.FindAll<AnimationPlayer>(scene).FirstOrDefault();
        if (_player != null)
            _player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual; // posed by hand, never by its own clock
        var rootName = SceneNames.Transform(motion.Machine.Actor.RootTransform);
        _root = Nodes.FindAll<Node3D>(scene).FirstOrDefault(n => n.Name == rootName);
        _pivot = motion.Clips.Pivot.ToGodot();
    }

    /// <summary>The actor's animator over one copy of its scene; null when the scene has nothing to play.</summary>
    public static ActorAnimator? Create(Node3D scene, ActorRecord actor, GlbScene? glb, IRandom rolls) =>
        glb != null && Animated(glb) ? new ActorAnimator(scene, MotionFor(actor, glb, rolls), glb) : null;

    /// <summary>An animator over a motion already running, which it takes over from here.</summary>
    public static ActorAnimator? Create(Node3D scene, ActorMotion motion, GlbScene? glb) =>
        glb != null ? new ActorAnimator(scene, motion, glb) : null;

    /// <summary>Whether a scene has clips for a state machine to play: animations, or still ones.</summary>
    public static bool Animated(GlbScene glb) =>
        glb.Reader.Root.TryGetProperty("animations", out var animations) && animations.GetArrayLength() > 0
        || glb.Extras.StillAnimations.Count > 0;

    /// <summary>The actor's state machine over the scene's clips.</summary>
    public static ActorMotion MotionFor(ActorRecord actor, GlbScene glb, IRandom rolls) =>
        new(actor, glb.Clips(actor.RootTransform), rolls);

    /// <summary>The scene's animation a body state plays.</summary>
    public static string AnimationName(ActorState state) => SceneNames.Animation(Convert.ToInt32(state.Animation.Key, 16));

    /// <summary>Holds a root in place: its pivot kept over the origin along the ground, its height and turn as the clip has them.</summary>
    public static void HoldRoot(Node3D root, Vector3 pivot)
    {
        var at = root.Position + root.Basis * pivot;
        root.Position -= new Vector3(at.X, 0, at.Z);
    }

    /// <summary>The motion this animator poses.</summary>
    public ActorMotion Motion { get; }

    public ActorStateMachine Machine => Motion.Machine;

    /// <summary>Whether its owner ticks it; otherwise <see cref="Update"/> does, each frame.</summary>
    public bool Driven { get; set; }

    public int Request
    {
        get => Motion.Request;
        set => Motion.Request = value;
    }

    public ActorParticles? Particles
    {
        get => Motion.Particles;
        set => Motion.Particles = value;
    }

    public int StateLength => Motion.StateLength;

    public int Frame => Motion.Frame;

    public bool Entered => Motion.Entered;

    /// <summary>One tick on a request, returning the root's forward motion.</summary>
    public float Tick(int request) => TickMotion(request).Z;

    /// <summary>One tick on a request, returning the root's local-space move.</summary>
    public System.Numerics.Vector3 TickMotion(int request)
    {
        var motion = Motion.TickMotion(request);
        Pose();
        return motion;
    }

    /// <summary>Enters a state at its start.</summary>
    public void Enter(int state)
    {
        Motion.Enter(state);
        Pose();
    }

    /// <summary>Takes the state's branch for a request, entering its state at a clock.</summary>
    public void Join(int request, int clock)
    {
        Motion.Join(request, clock);
        Pose();
    }

    /// <summary>The frame's own step when nobody drives it: every tick due at the game's rate, on its last request.</summary>
    public void Update(double delta)
    {
        if (Driven) return;
        _fraction += delta * TicksPerSecond;
        var ticked = false;
        for (; _fraction >= 1; _fraction -= 1, ticked = true)
            Motion.TickMotion(Motion.Request);
        if (ticked) Pose();
    }

    /// <summary>Puts the state's clip at the machine's clock into the scene's nodes, the root held where it has a track.</summary>
    private void Pose()
    {
        if (_player == null) return;
        var state = Machine.Actor.States[Machine.State];
        var name = AnimationName(state);
        if (!_player.HasAnimation(name)) return;
        if (_player.AssignedAnimation != name) _player.Play(name);
        _player.Seek((Machine.Clock - 1) / TicksPerSecond, update: true);
        TransformTracks.Apply(_player, _driven);
        if (_root != null && Motion.Clips.Clip(state.Animation)?.Root != null) HoldRoot(_root, _pivot);
    }
}
