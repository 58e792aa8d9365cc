using System.Numerics;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Actors;

/// <summary>
/// Drives one actor's state machine from its clips and turns each clip root frame into per-tick
/// motion.
/// </summary>
public sealed class ActorMotion : IActorMotion, IRootMotion
{
    readonly ActorRecord _actor;
    readonly ActorClips _clips;
    Vector3 _lastRoot;
    bool _made;
    ActorParticles? _particles;

    public ActorMotion(ActorRecord actor, ActorClips clips, IRandom rolls)
    {
        _actor     = actor;
        _clips     = clips;
        // Machine must exist before Root is read below, since Root reads its state and clock.
        Machine    = new ActorStateMachine(actor, Length, rolls);
        // Seeding from the initial frame makes the first moving tick report a delta, not an
        // absolute position.
        _lastRoot  = Root;
    }

    /// <summary>The plugins' animated actor by id, with its clips read; <c>null</c> for a still or clip-less one.</summary>
    public static ActorMotion? For(PluginSet plugins, ActorRecord actor, IRandom rolls)
    {
        ActorClips? clips = ActorClips.For(plugins, actor.Scene, actor.RootTransform);
        return clips is { Animated: true } ? new ActorMotion(actor, clips, rolls) : null;
    }

    public ActorStateMachine Machine { get; }

    public ActorClips Clips => _clips;

    /// <summary>The request the state machine reads next.</summary>
    public int Request
    {
        get => Machine.Request;
        set => Machine.Request = value;
    }

    public int StateLength => Machine.Length(Machine.State);

    public int Frame => Machine.Clock;

    /// <inheritdoc />
    public bool Entered { get; private set; }

    /// <summary>
    ///     The particle stream attached to the actor's state machine, supplying its remaining births
    ///     each step; <c>null</c> for an actor with none.
    /// </summary>
    public ActorParticles? Particles
    {
        get => _particles;
        set
        {
            // A non-null stream arms one start-of-play delivery; setting null disarms it as well.
            bool made = value is not null;
            _particles = value;
            _made      = made;
        }
    }

    /// <summary>The clip's translated frame for the current tick, in root local space.</summary>
    public Vector3 Root
    {
        get
        {
            IReadOnlyList<Vector3>? root = _clips.Clip(_actor.States[Machine.State].Animation)?.Root;
            // Clock starts at 1, so the index is Clock - 1, held at the last frame: with 10
            // frames, clock 14 gives index 9.
            return root is null ? Vector3.Zero : root[Math.Min(Machine.Clock - 1, root.Count - 1)];
        }
    }

    /// <summary>
    ///     Record a branch and advance one tick, returning the root's forward motion
    ///     (<see cref="IRootMotion" />).
    /// </summary>
    public float Tick(int request) => TickMotion(request).Z;

    /// <summary>Record a branch and advance one tick, returning the root's local-space position change.</summary>
    public Vector3 TickMotion(int request)
    {
        Request = request;
        Step();
        Vector3 root = Root;
        // _lastRoot updates even on still ticks, so motion resumes from the new clip's frame
        // instead of jumping across the switch.
        Vector3 motion = Machine.RootMoves ? root - _lastRoot : Vector3.Zero;
        _lastRoot = root;
        return motion;
    }

    /// <summary>Run one 30 Hz tick of the state machine, plus the start-of-play emission births the zero-tick step owes.</summary>
    public bool Step()
    {
        // Pending births go out before the tick, with the request as set before it.
        if (_made)
        {
            _made = false;
            _particles?.Entered(Machine.Request);
        }

        Entered = Machine.Tick();
        if (!Entered)
        {
            return false;
        }

        _particles?.Entered(Machine.Request);
        return true;
    }

    /// <summary>
    ///     The start-of-play emission births that no <see cref="Step" /> has owed yet; later births
    ///     wait for the first emitting step.
    /// </summary>
    public void Made()
    {
        if (!_made)
        {
            return;
        }

        _made = false;
        _particles?.Entered(Machine.Request);
    }

    /// <summary>Enter a state, as the host does, resetting its clock.</summary>
    public void Enter(int state) => Machine.Enter(state);

    /// <summary>Enter a state at an arbitrary position on the timeline.</summary>
    public void Join(int request, int clock) => Machine.Join(request, clock);

    int Length(int state) => _clips.Clip(_actor.States[state].Animation)?.Length ?? 1;
}
