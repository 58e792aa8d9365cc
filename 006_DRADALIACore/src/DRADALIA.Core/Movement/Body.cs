using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Movement;

/// <summary>
///     Something with a body that walks around the world.  It owns one
///     <see cref="CollisionSphere" />, decides which way to press on it, and moves it.
/// </summary>
public sealed class Body
{
    //  ─── Motion states ────────────────────────────────────────────────────
    //
    //  The request numbers motion tables are keyed on.  Just the ones walking uses.
    /// <summary>Plain standing.</summary>
    public const int Idle = 0;

    /// <summary>Walking.</summary>
    public const int Walk = 2;

    /// <summary>Running.</summary>
    public const int Run = 3;

    /// <summary>Head turn.</summary>
    public const int Talk = 4;

    /// <summary>Dying.  <see cref="Step" /> leaves it alone, so the death animation
    ///     can be played without walking off.</summary>
    public const int Dying = 9;

    /// <summary>Sneaking.</summary>
    public const int Sneak = 25;

    //  ─── Physics ──────────────────────────────────────────────────────────
    /// <summary>How hard gravity pulls.</summary>
    public const float Gravity = .003f;

    /// <summary>
    ///     How hard a body is pressed down onto ground it is touching every physics
    ///     step, whether it is moving or not.
    /// </summary>
    private const float PressDown = .03f;

    //  ─── Turning ──────────────────────────────────────────────────────────
    /// <summary>Turn rate while walking, per frame, radians.</summary>
    public const float TurnPerFrame = .34906587f;

    /// <summary>Below this, the stick is not doing anything.</summary>
    public const float Deadzone = .05f;

    /// <summary>At or above this tilt, <see cref="Go" /> runs instead of walking.</summary>
    public const float RunTilt = .8f;

    /// <summary>Metres a walking body covers on the ground in one animation cycle.</summary>
    public const float StepDistance = 30f;

    /// <summary>
    ///     The margin by which a new nearest distance must be under the best so far to
    ///     count as progress toward the goal, metres.
    /// </summary>
    private const float Nearer = .01f;

    /// <summary>Rate at which <see cref="Face" /> turns the body, radians per frame.</summary>
    public const float FaceTurnPerFrame = .17453294f;

    //  ─── The level's walkable bounds ──────────────────────────────────────
    /// <summary>How far in from the edge of a chunk the walkable area reaches, metres.</summary>
    public const float EdgeMargin = .05f;

    /// <summary>Animation time banked toward the next whole frame.</summary>
    private float _pace;

    /// <summary>How close the walker has had the goal so far.</summary>
    private float _nearest;

    /// <summary>Ticks walked with no closer approach.</summary>
    private int _stalled;

    /// <summary>Ticks left before the next re-steer.</summary>
    private int _untilSteer;

    private MovementMode _movement;

    private ModernMotion? _modern;

    /// <summary>Forward movement banked between physics steps.</summary>
    private float _frameForward;

    /// <summary>Whether this tick's input has already been applied by <see cref="Drive" />.</summary>
    private bool _driven;

    /// <summary>The state the last entered animation was requested with.</summary>
    private int _entryRequest;

    /// <summary>How many positions <see cref="SetDown" /> tries before giving up.</summary>
    private const int SetDownTries = 5;

    /// <summary>The direction the body faces.</summary>
    public Vector2 Heading { get; set; } = Vector2.Normalize(new Vector2(-1, -1));

    /// <summary>How fast the animation is played.</summary>
    public float Pace { get; set; } = 1;

    /// <summary>Waypoints, after the one it is walking to.</summary>
    private readonly Queue<(Vector2 Goal, float Radius)> _queue = new();

    /// <summary>The tuning the modern movement uses.</summary>
    public ModernRules Rules { get; set; } = ModernRules.Default;

    //  ─── Bookkeeping ──────────────────────────────────────────────────────
    private readonly FrameGate _frame = new(2);

    /// <param name="position">Where it starts, and the centre of its collision sphere.</param>
    /// <param name="radius">Unscaled.  <see cref="Scale" /> is applied at the edges.</param>
    /// <param name="scale">Model size.</param>
    public Body(Vector3 position, float radius, float scale = 1f)
    {
        // Gravity is stored on the sphere as a downward vector. The radius stays unscaled here;
        // Scale is applied by ScaledRadius and Advance.
        Sphere = new CollisionSphere { Radius = radius, Gravity = new Vector3(0, -Gravity, 0), Position = position };
        Scale = scale;
    }

    /// <summary>
    ///     The body.  Its <see cref="CollisionSphere.Position" /> is in world
    ///     coordinates and is what everything else looks at.
    /// </summary>
    public CollisionSphere Sphere { get; }

    /// <summary>Model scale.  The radius the world uses is <see cref="ScaledRadius" />.</summary>
    public float Scale { get; }

    /// <summary>
    ///     <see cref="CollisionSphere.Radius" /> × <see cref="Scale" />.
    /// </summary>
    public float ScaledRadius => Sphere.Radius * Scale;

    /// <summary>Which motion state the per-tick loop plays.</summary>
    public int Request { get; set; }

    /// <summary>The motion state whose animation was last entered.</summary>
    public int Playing { get; set; }

    /// <summary>
    ///     Footprint (min/max XZ), enforced by <see cref="KeepInBounds" />.
    ///     <c>null</c> for none.
    /// </summary>
    public (Vector2 Min, Vector2 Max)? Bounds { get; set; }

    /// <summary>
    ///     Circular movement boundary: centre and radius, enforced after each step by
    ///     <see cref="KeepInField" />.  <c>null</c> for none.
    /// </summary>
    public (Vector3 Center, float Radius)? Field { get; set; }

    /// <summary>Whether the body is being steered toward a goal or a heading.</summary>
    public bool Steered { get; private set; }

    /// <summary>Whether the body is moving.</summary>
    public bool Moving { get; private set; }

    /// <summary>Whether the body is turning to a new heading.</summary>
    public bool Turning { get; private set; }

    /// <summary>Whether the body walks to its goal rather than running.</summary>
    public bool Walks { get; private set; }

    /// <summary>Whether the body is being held.</summary>
    public bool Held { get; set; }

    /// <summary>Where the walking is going.</summary>
    public Vector2 Goal { get; private set; }

    /// <summary>How close counts as having got there.</summary>
    public float GoalRadius { get; private set; }

    /// <summary>The direction it will settle facing at the end of the turn.</summary>
    public Vector2 TurnTo { get; private set; }

    /// <summary>The tilt the next <see cref="Step" /> walks at.</summary>
    public Vector2 Stick { get; private set; }

    /// <summary>Whether the next <see cref="Face" /> sets the heading at once instead of turning.</summary>
    public bool SnapNextFace { get; set; }

    /// <summary>
    ///     How many ticks of not getting any closer before <see cref="GiveUp" />
    ///     happens.  <c>null</c> never gives up.
    /// </summary>
    public int? GiveUpTicks { get; set; }

    /// <summary>Hidden: the body stands instead of following the stick.</summary>
    public bool Faded { get; set; }

    /// <summary>The death animation has finished and the body is held on its last frame.</summary>
    public bool DeathHeld { get; private set; }

    /// <summary>Waypoints still to work through, past the goal.</summary>
    public IReadOnlyCollection<(Vector2 Goal, float Radius)> Queued => _queue;

    /// <summary>Whether a stalled walk leaves the body where it stands instead of putting it at the goal.</summary>
    public bool StaysWhenStalled { get; set; }

    /// <summary>Whether a stalled walk was given up on.</summary>
    public bool GaveUp { get; set; }

    //  ─── Driving it ───────────────────────────────────────────────────────
    /// <summary>Throw away the rest of the route.</summary>
    public void ClearPath()
    {
        _queue.Clear();
        Moving = false;
    }

    /// <summary>Walk to a point.</summary>
    public void GoTo(Vector2 goal, float radius, bool walk)
    {
        // Stop runs first, so setting a new goal drops any pending Face turn and the old stick.
        Stop();
        Steered = Moving = true;
        Walks = walk;
        Goal = goal;
        GoalRadius = radius;
        // Starting this high means the first re-aim counts as progress for any goal less than
        // 999.99 away.
        _nearest = 1000f;
        _stalled = 0;
        _untilSteer = 0;
    }

    /// <summary>Add a waypoint to the route, and start on it if nothing is being walked to.</summary>
    public void Queue(Vector2 goal, float radius)
    {
        _queue.Enqueue((goal, radius));
        // While something is being walked to, the waypoint waits in the queue. Steer starts it
        // once the current goal is reached.
        if (!Moving) NextPathStep();
    }

    /// <summary>Start on the next queued waypoint, if there is one.</summary>
    private void NextPathStep()
    {
        // Queued waypoints are always run to, never walked, because walk is passed as false.
        if (_queue.TryDequeue(out var next)) GoTo(next.Goal, next.Radius, false);
    }

    /// <summary>
    ///     Put the body straight down at the end of its route.  False if it has nowhere
    ///     to go.
    /// </summary>
    public bool SkipToEnd(CollisionWorld world)
    {
        if (!Moving && _queue.Count == 0) return false;

        // The last queued waypoint is the end of the route. With an empty queue, the end is the
        // current goal.
        Vector2 end = _queue.Count > 0 ? _queue.Last().Goal : Goal;
        _queue.Clear();
        // SetDown gets no random source here, so only one sweep is tried. If it misses, the body
        // keeps its own height at the end point.
        Sphere.Position = SetDown(world, new Vector3(end.X, Sphere.Position.Y, end.Y), Sphere.Radius).At;
        Sphere.Velocity = Vector3.Zero;
        // Finish a pending turn at once, before Stop clears Turning.
        if (Turning) Heading = TurnTo;
        Stop();
        return true;
    }

    /// <summary>Ask for a turn.</summary>
    public void Face(Vector2 heading)
    {
        // A snap consumes the flag and leaves any walk in progress running. A normal Face stops
        // walking first.
        if (SnapNextFace)
        {
            SnapNextFace = false;
            Heading = Normalize(heading);
            return;
        }

        Stop();
        Steered = Turning = true;
        TurnTo = Normalize(heading);
    }

    /// <summary>Stop walking and turning.</summary>
    public void Stop()
    {
        Stick = default;
        Moving = Turning = Walks = false;
    }

    //  ─── Footprint ────────────────────────────────────────────────────────
    /// <summary>
    ///     The rectangle of one chunk, in by <see cref="EdgeMargin" />.
    /// </summary>
    public static (Vector2 Min, Vector2 Max) ChunkBounds(Vector3 origin, float cellSize)
    {
        var corner = new Vector2(origin.X, origin.Z);
        return (corner + new Vector2(EdgeMargin), corner + new Vector2(cellSize - EdgeMargin));
    }

    /// <summary>Whether the body is within <paramref name="distance" /> of a point.</summary>
    public bool Near(Vector3 aim, float distance = 30f) =>
        Vector3.Distance(Sphere.Position, aim) <= distance;

    /// <summary>
    ///     Which movement the body uses.  Switching to <see cref="MovementMode.Modern" />
    ///     starts the modern motion, telling it whether the body is standing on ground.
    /// </summary>
    public MovementMode Movement
    {
        get => _movement;
        set
        {
            // Setting the same mode again does nothing, so Begin runs only on a switch into
            // Modern.
            if (value == _movement) return;
            if (value == MovementMode.Modern)
                Modern.Begin(Sphere.Touching && Sphere.ContactNormal.Y > .5f && Sphere.Velocity.Y > -.048f);
            _movement = value;
            // Forward motion banked in one mode is never applied in the other.
            _frameForward = 0;
        }
    }

    /// <summary>
    /// Created on first use and then kept, so switching back to Modern reuses the same instance.
    /// </summary>
    internal ModernMotion Modern => _modern ??= new ModernMotion(this);

    //  ─── Walking ──────────────────────────────────────────────────────────
    /// <summary>
    ///     Move everything one tick: steer, animate, then run the physics.
    /// </summary>
    /// <param name="world">What it collides with.</param>
    /// <param name="animation">The mesh's animation, or whatever stands in for it.</param>
    public void Step(CollisionWorld world, IRootMotion animation)
    {
        // Steer still runs while faded, so goals, stalls and turns keep progressing; only the
        // stick is ignored.
        if (Steered)
        {
            Steer(world);

            // A faded body keeps its state but does not walk.
            if (Faded) StandUnlessDying();
            else Control();
        }

        if (_movement == MovementMode.Modern)
        {
            Modern.Step(world, animation, _driven);
        }
        else
        {
            //  Animation every tick, physics every other tick with the forward motion
            //  banked since the last one.
            _frameForward += Animate(animation);
            if (_frame.Tick())
            {
                SpherePhysics.Step(world, Sphere, 2);
                // Press and Advance come after the physics step so they see this step's contact
                // state.
                Press();
                Advance(_frameForward);
                _frameForward = 0;
            }
        }

        // Cleared every tick, so Drive has to be called each tick for the modern step to treat the
        // input as applied.
        _driven = false;

        // Runs after either movement mode, so the field boundary has the last word over bounds and
        // physics.
        KeepInField();
    }

    /// <summary>The turn rate while setting off in the modern movement, or <c>null</c>.</summary>
    internal float? SetOffTurn =>
        _movement == MovementMode.Modern && Modern.SettingOff ? Rules.SetOffTurn : null;

    /// <summary>
    ///     Drive the body on the player's behalf this tick from a <see cref="MoveInput" />.
    /// </summary>
    /// <param name="input">This tick's player input.</param>
    /// <param name="look">The camera's (yaw, pitch), radians.</param>
    public void Drive(MoveInput input, Vector2 look)
    {
        _driven = true;

        // Request falls back to Idle before any early return, so a held or centred stick stops the
        // body this tick.
        StandUnlessDying();

        if (input.Held) return;

        float tilt = input.Stick.Length();
        if (tilt <= Deadzone) return;

        Go(tilt, Vector2.Normalize(Facing.Rotate(new Vector2(-input.Stick.X, input.Stick.Y), look.X, look.Y)),
            input.Sneak, SetOffTurn);
    }

    /// <summary>
    ///     Keep the body inside its circular movement field: once it has gone out, the
    ///     position is pulled back to the boundary along the direction from the centre.
    /// </summary>
    internal void KeepInField()
    {
        if (Field is null) return;
        var (center, radius) = Field.Value;
        Vector3 offset = Sphere.Position - center;
        offset.Y = 0;
        float distance = offset.Length();
        // Only X and Z are pulled back. A body exactly on the boundary is rewritten to the same
        // spot.
        if (radius > distance) return;

        // Guards the division. At zero distance the offset stays zero and the body lands on the
        // centre.
        if (distance > 0) offset /= distance;
        Sphere.Position.X = center.X + offset.X * radius;
        Sphere.Position.Z = center.Z + offset.Z * radius;
    }

    /// <summary>Push the body down onto whatever it is standing on.</summary>
    internal void Press()
    {
        // Surface is reset once contact is lost, so a body in the air is never pressed down.
        if (!Sphere.Touching) Sphere.Surface = 0;
        if (Sphere.Surface is 1 or 2) Sphere.Velocity.Y -= PressDown;
    }

    /// <summary>
    ///     Play the animation at the rate it is at, a whole frame at a time.
    /// </summary>
    /// <returns>How far forward the body moved, in model coordinates.</returns>
    internal float Animate(IRootMotion animation, float faster = 1, float rate = 1)
    {
        // Fractional pace is banked across calls. At Pace .5, one frame plays every other call; at
        // 1.5, calls alternate between one and two frames.
        _pace += Pace * faster * rate;
        float forward = 0;

        for (; _pace >= 1; _pace--)
        {
            float step = animation.Tick(Request);

            if (animation is IActorMotion m && m.Entered)
            {
                _entryRequest = Request;
                // Counts consecutive non-idle animation entries; entering Idle resets it to 0.
                MovingStates = Request == 0 ? 0 : MovingStates + 1;
            }

            // Root motion still counts while Idle is requested but the last entered animation was
            // not Idle, so a stop-out animation carries the body forward.
            if (Request != 0 || _entryRequest != 0) forward += step;
        }

        // Dividing by faster keeps distance independent of that speed-up. With faster 2 and Pace
        // 1, two frames play and their summed step is halved. Rate is not divided out, so it does
        // change distance.
        return forward / faster;
    }

    internal int MovingStates { get; private set; }

    internal bool Stopping => Request == 0 && _entryRequest != 0;

    /// <summary>Whether the body is stopping out of walking, running or sneaking.</summary>
    internal bool StoppingStep => Stopping && _entryRequest is Walk or Run or Sneak;

    /// <summary>Move forward along the heading.</summary>
    internal void Advance(float forward)
    {
        // Heading maps onto X and Z. Forward is in model units and is scaled by Scale, then
        // clamped to Bounds.
        Sphere.Position += new Vector3(Heading.X, 0, Heading.Y) * (forward * Scale);
        KeepInBounds();
    }

    /// <summary>Clamp the body inside its footprint, if it has one.</summary>
    internal void KeepInBounds()
    {
        if (Bounds is var (min, max))
        {
            Sphere.Position.X = Math.Clamp(Sphere.Position.X, min.X, max.X);
            // The footprint's Y components bound Z.
            Sphere.Position.Z = Math.Clamp(Sphere.Position.Z, min.Y, max.Y);
        }
    }

    /// <summary>Turn the heading this tick toward a direction; true if there.</summary>
    internal bool TurnToward(Vector2 to)
    {
        Heading = Facing.Turn(Heading, to, Cadence.PerTick(FaceTurnPerFrame));
        if (!Facing.Arrived(Heading, to)) return false;

        // Once arrived, the heading is set exactly to the target so no residual angle is left.
        Heading = to;
        return true;
    }

    /// <summary>
    ///     Walk as the input says this tick: tilt sets the speed and the way sets the
    ///     direction to turn toward.
    /// </summary>
    internal void Go(float tilt, Vector2 way, bool sneak = false, float? turn = null)
    {
        // Sneak wins over tilt. Otherwise a tilt below .8 walks and .8 or more runs.
        Request = sneak ? Sneak : tilt < RunTilt ? Walk : Run;
        // An explicit turn rate, such as SetOffTurn, replaces the normal per-tick rate.
        Heading = Facing.Turn(Heading, way, turn ?? Cadence.PerTick(TurnPerFrame));
    }

    /// <summary>One tick's worth of steering: every other tick, re-aim toward the goal
    ///     and see how close it has got.</summary>
    private void Steer(CollisionWorld world)
    {
        // With _untilSteer at 0 after GoTo, the first call is due and then every other call after
        // it: due, not due, due, and so on.
        bool due = --_untilSteer < 0;
        if (due) _untilSteer = 1;
        bool refresh = false;

        if (!Moving)
        {
            // After the goal is reached, the stick is kept for one off tick and cleared on the
            // next due tick.
            if (!due && Stick != default) refresh = true;
            else Stick = default;
        }
        else if (!due)
        {
            refresh = true;
        }
        else
        {
            refresh = true;

            var to = Goal - (_movement == MovementMode.Modern
                ? Modern.Aim
                : new Vector2(Sphere.Position.X, Sphere.Position.Z));
            float left = to.Length();

            // Only an approach closer by more than .01 counts as progress. Steering then uses a
            // tilt of .5 to walk or .95 to run, on either side of RunTilt .8.
            if (_nearest - left > Nearer)
            {
                _nearest = left;
                Stick = Normalize(to) * (Walks ? .5f : .95f);
            }
            else if (GiveUpTicks is { } giveUpAfter && (_stalled += 2) >= giveUpAfter)
            {
                GiveUp(world);
                return;
            }

            // Arrival is checked even on a stalled tick. Starting the next waypoint sets Moving
            // back to true.
            if (left < GoalRadius)
            {
                Moving = false;
                NextPathStep();
            }
        }

        if (Turning) { refresh = true; if (TurnToward(TurnTo)) Turning = false; }
        // Steered clears only when nothing asked for another tick: no walking, no kept stick and
        // no turning. That stops Step from calling Steer.
        if (!refresh) Steered = false;
    }

    /// <summary>Give up on a stalled walk: either leave the body where it stands, or
    ///     put it down at the goal.</summary>
    private void GiveUp(CollisionWorld world)
    {
        if (StaysWhenStalled)
        {
            // Turning is left as it was. GaveUp is set here but never cleared by this class.
            ClearPath();
            Stick = default;
            GaveUp = true;
            return;
        }

        // As in SkipToEnd, only one sweep is tried. A miss leaves the body at the goal at its own
        // height.
        Sphere.Position = SetDown(world, new Vector3(Goal.X, Sphere.Position.Y, Goal.Y),
            Sphere.Radius).At;
        Sphere.Velocity = Vector3.Zero;
        if (Turning) Heading = TurnTo;
        Stop();

        // Counts only this put-down branch, not the stays-when-stalled one.
        PutAtGoal++;
    }

    /// <summary>How many times a stalled walk put its body down at the goal.</summary>
    public int PutAtGoal { get; private set; }

    //  ─── Floor ────────────────────────────────────────────────────────────
    /// <summary>
    ///     Drop a point down onto the world.  Tries near a known height first, then from
    ///     high above, nudging the point around randomly if nothing is under it.
    /// </summary>
    public static (Vector3 At, bool Grounded) SetDown(CollisionWorld world,
        Vector3 at, float radius, IRandom? random = null, float? near = null)
    {
        var attempt = 0;

        //  Put down near a height the body already knew first.
        if (near is { } y)
        {
            // The first try sweeps a 2-unit band around the known height and uses up one of the
            // SetDownTries.
            Vector3 a = at;
            a.Y = y + 1;
            Vector3 b = at;
            b.Y = y - 1;
            if (Settle(a, b, radius, world) is { } inBand)
                return (inBand, true);
            attempt = 1;
        }

        for (;; attempt++)
        {
            Vector3 at1 = at;
            // Each further try sweeps from 100 down to -100.
            at1.Y = 100;
            Vector3 at2 = at;
            at2.Y = -100;
            if (Settle(at1, at2, radius, world) is { } grounded)
                return (grounded, true);
            // Without a random source, only one full sweep is made. With one, there are at most
            // SetDownTries sweeps in all, counting the band. On failure, the last nudged point is
            // returned ungrounded.
            if (attempt >= SetDownTries - 1 || random is null) return (at, false);

            //  A point off the floor: nudge it a little and try again.
            float direction = random.Float((float)(2 * Math.PI)), distance = random.Float(.25f);
            // (sin + 1) × .5 lies in 0..1, so each nudge moves only toward +X and +Z, by up to
            // distance. The nudges add up across tries.
            at.X += (MathF.Sin(direction) + 1) * .5f * distance;
            at.Z += (MathF.Cos(direction) + 1) * .5f * distance;
        }
    }

    //  ─── Whole-body entity setup ──────────────────────────────────────────
    /// <summary>
    ///     A body for an entity, set down on the world at its spot, with the radius and
    ///     scale from its look and the movement rules tuned for it.
    /// </summary>
    public static Body Spawn(CollisionWorld world, Vector3 at, EntityBody look,
        IRandom? random, float? near = null)
    {
        // The look's radius goes in unscaled, both to the sphere and to SetDown.
        var body = new Body(at, look.Radius, look.Scale)
        {
            Rules = ModernRules.Default.For(look)
        };
        body.Sphere.Position = SetDown(world, at, look.Radius, random, near).At;
        return body;
    }

    //  ─── what the states do ───────────────────────────────────────────────
    /// <summary>Walk the way the stick says this tick.</summary>
    private void Control()
    {
        StandUnlessDying();
        if (Stick.Length() <= Deadzone) return;

        Go(Stick.Length(), Stick);
    }

    private void StandUnlessDying()
    {
        // Nothing here moves Request off Dying once it is set.
        if (Request != Dying) Request = Idle;
    }

    /// <summary>Wrap an animation source so the death animation is held once it has
    ///     finished (<see cref="DeathHeld" />).</summary>
    public IActorMotion Mortal(IActorMotion animation) => new MortalMotion(this, animation);

    private static Vector2 Normalize(Vector2 v) => SafeNormalize.Above(v, 1e-12f, Vector2.UnitY);

    /// <summary>
    /// The hit becomes a resting centre: offset by the radius along the hit normal and lifted .01.
    /// </summary>
    private static Vector3? Settle(Vector3 from, Vector3 to, float radius, CollisionWorld world) =>
        SpherePhysics.Sweep(world, from, to, radius, true, out Vector3 center, out Vector3 normal)
            ? new Vector3(center.X + normal.X * radius, center.Y + Nearer + normal.Y * radius,
                center.Z + normal.Z * radius)
            : null;

    /// <summary>
    ///     Wraps an animation so the death animation is held once it has finished —
    ///     <see cref="Body.DeathHeld" />.  Ticking at <see cref="Body.Dying" /> with the
    ///     frame past its end returns nothing and stays put.
    /// </summary>
    private sealed class MortalMotion(Body body, IActorMotion animation) : IActorMotion
    {
        public int StateLength => animation.StateLength;

        public int Frame => animation.Frame;

        public bool Entered { get; private set; }

        public float Tick(int request)
        {
            // Taken before ticking, so the end check uses the frame as it stood when this tick
            // began.
            bool ended = animation.Frame >= animation.StateLength;

            // Latches once a request moves off Dying while Dying is playing; nothing here clears
            // it.
            if (body.Playing == Dying && request != Dying) body.DeathHeld = true;

            // Holding needs the animation finished, plus either the latch or a Dying request while
            // Dying is already playing. A fresh Dying request therefore still starts the
            // animation.
            bool hold = ((request == Dying) || body.DeathHeld) && ended
                && (request != Dying || body.Playing == Dying);
            float forward = 0;
            if (hold)
            {
                // A held tick reports an entry every time, so Playing follows the request while no
                // motion is returned.
                Entered = true;
            }
            else
            {
                forward = animation.Tick(request);
                Entered = animation.Entered;
            }

            if (Entered) body.Playing = request;
            return forward;
        }
    }
}
