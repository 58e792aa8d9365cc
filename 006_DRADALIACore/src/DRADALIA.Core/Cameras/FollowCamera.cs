using System;
using System.Numerics;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Cameras;

/// <summary>
/// The orbit camera that follows the player: stick X turns it around him, stick Y tilts it between <see cref="MinPitch"/> and <see cref="MaxPitch"/>, and it eases back behind him when the stick is let go.
/// </summary>
public sealed class FollowCamera
{
    /// <summary>
    /// Starting and Releasing each last one Orbiting step: Starting becomes Holding and Releasing
    /// becomes None, and on that step the position goal is reset to the current position.
    /// </summary>
    private enum HoldState { None, Starting, Holding, Releasing }

    public CameraMode Mode { get; set; }
    public bool Held { get; private set; }

    public Vector3 Position;
    public Vector3 Aim;
    public Vector3 PositionGoal;
    public Vector3 AimGoal;

    /// <summary>Horizontal facing the player presses forward along.</summary>
    public Vector2 LookXZ = Vector2.UnitX;

    /// <summary>The orbit's turn away from behind, in degrees.</summary>
    public float OrbitAngle;

    private Vector3 _anchor;
    /// <summary>
    /// Starts true so the position goal moves at the slowest rate, 16, until Anchor is first
    /// called.
    /// </summary>
    private bool _unanchored = true;
    private bool _clearView = true;

    private const float AnchorReach = 3f;

    public float Pitch = 15f;
    public float DefaultPitch = 15f;
    public float MinPitch = 0f;
    public float MaxPitch = 45f;

    public float Distance = 5f;
    public float DefaultDistance = 5f;
    public float MinDistance = 3f;
    public float Height = 1.05f;

    /// <summary>Added to the pair's half-separation when a conversation is framed (<see cref="Frame"/>).</summary>
    private const float ConversationMargin = 4f;
    /// <summary>The half-angle the pair may fill the frame to.</summary>
    private const float ConversationHalfAngle = 0.5846853f;
    /// <summary>The nearest a conversation frame sits.</summary>
    private const float ConversationMinDistance = 5f;
    /// <summary>Ticks before another interior rescue of a blocked goal.</summary>
    private const int InteriorRescueTicks = 300;
    private int _rescueWait;

    /// <summary>Steps left in which the position goal is pulled slowly while the camera settles.</summary>
    public int Snap;
    private int _distanceTimer;

    /// <summary>The leash numbers of interior levels.</summary>
    public static readonly Cameras.LeashNumbers Interior = new(
        Near: 2f, Far: 4f, OrbitLow: 0.5f, OrbitHigh: 2.5f, Rise: 1.5f, Behind: 3f,
        AimRate: 16f, Rate: 32f, AimMost: 0.25f, Most: 0.1f);

    /// <summary>See <see cref="Step"/>.</summary>
    private HoldState _hold;
    /// <summary>Whether the player moves while the stick is held, so the goal moves with him.</summary>
    private bool _carry;
    /// <summary>Where the hold last drew the aim.</summary>
    private Vector3 _orbitAim;
    public FollowCamera(Vector3 target, Vector2 look) => Place(target, look);

    /// <summary>Where a fresh party looks out from - a level's opening, or a battle's.</summary>
    public void Place(Vector3 target, Vector2 look)
    {
        LookXZ = Vector2.Normalize(look);
        Aim = AimGoal = target;
        Position = PositionGoal = Behind();
    }

    public Vector3 Look => Vector3.Normalize(Aim - Position);

    public void Step(CollisionWorld world, Vector3 target, Vector2 heading, bool checkView = true)
    {
        // A Hold() skips exactly one step and is used up by it.
        if (Held)
        {
            Held = false;
            return;
        }
        if (Mode == CameraMode.Interior) { StepInterior(world, target, heading); return; }

        // behind the player, against his heading
        Vector2 back = -heading;
        Vector3 from = Position;

        // Counts down only while a HoldDistance is pending. Thirty steps after the call, Distance
        // falls back to DefaultDistance.
        if (_distanceTimer != 0 && --_distanceTimer <= 0)
        {
            _distanceTimer = 0;
            Distance = DefaultDistance;
        }

        if (_hold != HoldState.None)
        {
            // Zeroing the pitch on the entry and exit steps means Orbiting adds no lift on them,
            // and the height starts from the goal.
            if (_hold != HoldState.Holding)
                Pitch = 0;
            AimGoal = target + new Vector3(0, Height, 0);
            Approach(ref Aim, AimGoal, 16f, 0.25f);

            Orbiting(world, back, Distance, 0, 5f);
            return;
        }

        AimGoal = target + new Vector3(0, Height, 0);      // the camera looks at the player anchor
        Approach(ref Aim, AimGoal, 12f, 5f);
        // How far the player's head has moved from where the camera was last anchored.
        float aimOff = Vector3.Distance(AimGoal, _anchor);
        if (aimOff > AnchorReach) _unanchored = true;
        // Once he strays more than 0.25, the orbit turn and pitch return (only with a clear view)
        // and settling ends.
        if (aimOff > 0.25f) { ResetOrbit(); _unanchored = false; } // the turn returns, and the camera follows him again

        Orient();

        // Behind clamps Pitch in place, so Swing below uses the clamped value.
        PositionGoal = Behind();
        Vector3 swung = Swing(back);
        // The nearer the aim is to the anchor, the faster the goal follows. At aimOff 0 the rate
        // is 144, at 1.5 it is 80, and at 3 or more it floors at 16.
        float posRate = _unanchored ? 16f : MathF.Max(16f, ((AnchorReach - aimOff) / AnchorReach * 128) + 16f);
        // && short-circuits, so Snap only counts down on steps when the goal is already within 0.5
        // of the swing. Reaching 0 returns the orbit.
        if (Snap != 0) //while settling the goal is pulled slowly
        {
            posRate = 5f;
            if (Vector3.Distance(PositionGoal, swung) < 0.5f && --Snap < 1)
                ResetOrbit();
        }
        Approach(ref PositionGoal, swung, GoalRate(posRate), 5f);

        // hold the distance from the aim
        Vector3 off = new(Position.X - Aim.X, 0, Position.Z - Aim.Z);
        // Only the level distance is held, so the lens is pushed out to MinDistance without
        // changing its height.
        if (SpherePhysics.Normalize(ref off) < MinDistance)
        {
            Position.X = Aim.X + (off.X * MinDistance);
            Position.Z = Aim.Z + (off.Z * MinDistance);
        }

        Approach(ref Position, PositionGoal, 16f, 5f);

        //a sphere sweep from the lens to the aim point tells whether the view is clear
        if (Snap < 2 && checkView) _clearView = !SpherePhysics.Sweep(world, Position, Aim, 0.25f, false, out _, out _);
        // Sweeps the path this step moved the lens along, from last step's position to the new
        // one.
        bool wall = SpherePhysics.Sweep(world, from, Position, 0.25f, true, out _, out _);
        // A wall hit on the final settling step, with the view clear, ends settling early.
        if (wall && Snap == 1 && _clearView) ResetOrbit();
        Orient();
    }

    /// <summary>
    /// The player's stick: horizontal swing, vertical pitch.
    /// </summary>
    public void Orbit(Vector3 player, Vector2 stick, bool moving = false)
    {
        if (_hold == HoldState.None) _hold = HoldState.Starting;
        _carry = moving;
        Anchor(player);
        // The horizontal stick turns three times as fast as the vertical one tilts.
        OrbitAngle -= Cadence.PerTick(stick.X * 3);
        Pitch += Cadence.PerTick(stick.Y);
    }

    /// <summary>The turn ends; the camera eases back behind the player.</summary>
    public void Follow()
    {
        // Only a hold in progress is released; Releasing then ends on the next Orbiting step.
        if (_hold != HoldState.None) _hold = HoldState.Releasing;

        _carry = false;
        OrbitAngle = 0;
        Pitch = Mode == CameraMode.Outdoor ? DefaultPitch : 0;
    }

    public static CameraMode ModeFor(PluginSet plugins, ChunkEntry chunk)
    {
        TerrainRecord? terrain = TerrainRecord.Find(plugins, chunk.Terrain);
        // A chunk whose terrain has no record counts as outdoor.
        return terrain is null || terrain.SkyDrawn ? CameraMode.Outdoor : CameraMode.Interior;
    }

    /// <summary>Set when the camera jumped rather than moved; read once by <see cref="TakeCut"/>.</summary>
    private bool _cut;
    public void Cut() => _cut = true;
    /// <summary>
    /// Read-and-clear, so each Cut is reported to one caller only.
    /// </summary>
    public bool TakeCut() { bool cut = _cut; _cut = false; return cut; }

    /// <summary>Keep the current frame: a camera move drives it this step.</summary>
    public void Hold() => Held = true;

    /// <summary>Place the camera, or its aim, together with its goal.</summary>
    public void PlaceAt(Vector3 position) => Position = PositionGoal = position;
    public void AimAt(Vector3 aim) => Aim = AimGoal = aim;
    /// <summary>A move's new distance, held for 30 steps before the default distance returns.</summary>
    public void HoldDistance(float distance) { Distance = MathF.Max(distance, MinDistance); _distanceTimer = 30; }

    /// <summary>Carry the camera with the party into a new place: to a recalled point, in front and above him indoors, or behind him outdoors.</summary>
    public void Arrive(Vector3 from, Vector3 to, Vector2 heading, CameraMode mode, Vector3? point)
    {
        Mode = mode;
        Held = false;
        Vector3 moved = to - from;
        // Moving all four points by the same offset keeps the camera's framing of the party. The
        // branches below then replace some of them.
        Position += moved; Aim += moved;
        PositionGoal += moved; AimGoal += moved;
        OrbitAngle = 0;
        Pitch = DefaultPitch;
        Anchor(to);
        Vector3 anchor = to + new Vector3(0, Height, 0);
        if (point is Vector3 at) PlaceAt(at); //a recalled one stays where it stayed
        else if (mode == CameraMode.Interior)
        {
            // Four units along his heading and three above, looking back at his head.
            PlaceAt(new Vector3(to.X + (heading.X * 4), to.Y + 3, to.Z + (heading.Y * 4)));
            AimAt(anchor);
        }
        else
        {
            // Behind reads both Aim and LookXZ, so they must be set before PlaceAt(Behind()).
            AimAt(anchor);
            LookXZ = Vector2.Normalize(heading);
            PlaceAt(Behind());
        }
        // Five close-enough steps of slow goal pull before the orbit resets.
        Snap = 5;
    }

    /// <summary>One frame of a conversation: the camera aims at the middle of the pair, from the side, far enough off to fit both.</summary>
    public void Frame(CollisionWorld world, Vector3 a, Vector3 b)
    {
        // Leaving before Distance is touched means a held frame leaves the default distance alone.
        if (Held)
        {
            Held = false;
            return;
        }
        Vector3 mid = (a + b) * 0.5f;
        Vector3 between = mid - a;
        // Absolute values make the side the same whichever of the pair is passed as a.
        Vector2 apart = new(-MathF.Abs(between.Z), MathF.Abs(between.X));
        // A pair standing on the same spot has no bearing between them; the camera then keeps its
        // current look.
        apart = SafeNormalize.Of(apart, -LookXZ);
        // The farther apart the pair stands, the farther off the camera sits. Even a pair at one
        // spot is framed from at least 5 away.
        Distance = MathF.Max((between.Length() + ConversationMargin)
            / MathF.Tan(ConversationHalfAngle), ConversationMinDistance);
        // Snap 1 keeps the view check running (it needs Snap < 2), and a wall hit on this step
        // resets the orbit.
        Snap = 1;
        Anchor(mid);
        // Passing -apart as the heading makes Step place the camera out along apart.
        Step(world, mid, -apart, checkView: true);
        // The wide distance applies to this one step only.
        Distance = DefaultDistance;
    }

    public void Release(Vector3 player)
    {
        Anchor(player);
        Pitch = Mode == CameraMode.Outdoor ? DefaultPitch : 0;
        Snap = 5;
    }

    /// <summary>Anchor the camera at the player's head height.</summary>
    public void Anchor(Vector3 player)
    {
        _anchor = player + new Vector3(0, Height, 0);
        _unanchored = false;
    }

    /// <summary>Back to behind the player when the view is clear.</summary>
    private void ResetOrbit()
    {
        // Settling ends even when the view is blocked and the turn is kept.
        Snap = 0;
        if (_clearView)
        {
            OrbitAngle = 0;
            Pitch = DefaultPitch;
        }
    }

    /// <summary>Sets <c>LookXZ</c> to the horizontal bearing from the position to the aim.</summary>
    internal void Orient()
    {
        Vector2 look = new(Aim.X - Position.X, Aim.Z - Position.Z);
        // The floor keeps the divide finite when the lens is straight above the aim; LookXZ is
        // then near zero.
        float span = MathF.Max(look.Length(), 1e-6f);
        LookXZ = look / span;
    }

    /// <summary>Behind the aim along <see cref="LookXZ"/> at <see cref="Distance"/>, lifted to the clamped <see cref="Pitch"/>.</summary>
    private Vector3 Behind()
    {
        Pitch = Math.Clamp(Pitch, MinPitch, MaxPitch);
        float tilt = Degrees.ToRadians(Pitch);
        return new Vector3(
            Aim.X - (LookXZ.X * Distance),
            Aim.Y + (MathF.Sin(tilt) * Distance),
            Aim.Z - (LookXZ.Y * Distance));
    }

    /// <summary>Out from the aim along <paramref name="back"/> turned by <see cref="OrbitAngle"/>, lifted to <see cref="Pitch"/>.</summary>
    private Vector3 Swing(Vector2 back)
    {
        (float s, float c) = MathF.SinCos(Degrees.ToRadians(OrbitAngle));
        Vector2 dir = Facing.Rotate(back, s, c);
        float tilt = Degrees.ToRadians(Pitch);
        return new Vector3(
            Aim.X + (dir.X * Distance),
            Aim.Y + (MathF.Sin(tilt) * Distance),
            Aim.Z + (dir.Y * Distance));
    }

    /// <summary>
    /// One step of a held orbit: the camera is swung around the aim by <see cref="OrbitAngle"/>, eased toward
    /// <paramref name="distance"/>, kept off walls and out of the player, and lifted by the pitch between
    /// <paramref name="low"/> and <paramref name="high"/> above the aim.
    /// </summary>
    private void Orbiting(CollisionWorld world, Vector2 back, float distance, float low, float high)
    {
        if (_hold is HoldState.Starting or HoldState.Releasing)
        {
            _hold = _hold == HoldState.Starting ? HoldState.Holding : HoldState.None; //Starting to Holding, Releasing to None
            // The goal is taken from where the lens is, so entering or leaving a hold causes no
            // jump.
            PositionGoal = Position;
        }
        else if (_carry) PositionGoal += Aim - _orbitAim; //he carries the goal with him as he moves
        _orbitAim = Aim;

        float span = new Vector2(Position.X - Aim.X, Position.Z - Aim.Z).Length();
        span = MathF.Max(span, 1e-6f);

        //ease the span toward the wanted distance
        span -= (span - distance) / 32;

        Vector2 dir = new Vector2(PositionGoal.X - Aim.X, PositionGoal.Z - Aim.Z);
        dir /= MathF.Max(dir.Length(), 1e-6f);
        (float s, float c) = MathF.SinCos(Degrees.ToRadians(OrbitAngle));
        dir = Facing.Rotate(dir, s, c) * span;
        Position = new Vector3(Aim.X + dir.X, PositionGoal.Y, Aim.Z + dir.Y);

        //held off the walls
        if (SpherePhysics.Sweep(world, Aim, Position, 0.25f, true, out Vector3 hit, out Vector3 normal))
        {
            // Backed off along the surface normal by the sweep's own radius.
            hit += normal * 0.25f;
            float span1 = new Vector2(hit.X - Aim.X, hit.Z - Aim.Z).Length();
            span -= (span - span1) * Cadence.CompoundPerTick(0.125f);
            dir = Vector2.Normalize(dir) * span;
            Position = new Vector3(Aim.X + dir.X, PositionGoal.Y, Aim.Z + dir.Y);
        }

        //never closer than half a unit to the player
        Vector2 off = new(Position.X - Aim.X, Position.Z - Aim.Z);
        float rub = MathF.Max(off.Length(), 1e-6f);
        if (rub < 0.5f) { off /= rub; Position.X = Aim.X + (off.X * 0.5f); Position.Z = Aim.Z + (off.Y * 0.5f); }

        // Pitch acts as a lift of a tenth of its value: 15 raises the lens 1.5 above the goal
        // height.
        Position.Y += Pitch / 10;

        //the height stays between low and high above the aim
        if (Position.Y < Aim.Y + low) { Position.Y = Aim.Y + low; Pitch = (Position.Y - PositionGoal.Y) * 10; }
        if (Aim.Y + high < Position.Y) { Position.Y = Aim.Y + high; Pitch = (Position.Y - PositionGoal.Y) * 10; }

        Orient();
    }

    /// <summary>One step toward <paramref name="target"/>: the gap divided by <paramref name="rate"/>, at most <paramref name="most"/>; already arrived is a step of nothing.</summary>
    internal static void Approach(ref Vector3 point, Vector3 target, float rate, float most)
    {
        // The step is the gap over rate, capped at most. A gap of 10 at rate 16 steps 0.625; a gap
        // of 100 would be 6.25, capped to 5.
        Vector3 step = (point - target) / rate;
        float left = SpherePhysics.Normalize(ref step);
        point -= step * MathF.Min(left, most);
    }

    /// <summary>The rate the position goal is pulled at, from the wanted rate's share of two frames.</summary>
    internal static float GoalRate(float rate) => 2 / (Cadence.FrameShare(rate, 2) * Cadence.FrameShare(16, 2) * 16);

    void StepInterior(CollisionWorld world, Vector3 target, Vector2 heading)
        => StepLeashed(world, target, heading, Interior);

    /// <summary>Where a leashed goal sits and how fast the camera moves toward it.</summary>
    public readonly record struct LeashNumbers(
        float Rise, float AimRise, float Leash, float Arrival, float Forward,
        float Height, float AimRate, float PositionRate, float OutWard, float Lead);

    /// <summary>A leashed camera step: the position goal is raised above the aim and kept between the near and far leash around him, the camera kept off walls, and a goal blocked from the aim is moved out beside him.</summary>
    public void StepLeashed(CollisionWorld world, Vector3 target, Vector2 heading, Cameras.LeashNumbers numbers, bool rise = true)
    {
        // Positional deconstruction: reordering the record's parameters silently remaps these
        // names.
        var (minSpan, leash, low, high, lift, distance, aimRate, positionRate,
            aimMost, positionMost) = numbers;
        //behind the player, against the way he faces
        Vector2 back = -heading;
        Vector3 from = Position;
        AimGoal = target + new Vector3(0, Height, 0);           // the camera looks at the player anchor
        Approach(ref Aim, AimGoal, aimRate, aimMost);

        // A held orbit skips the leash and the rescue entirely.
        if (_hold is not HoldState.None)
        {
            Orbiting(world, back, distance, low, high);
            return;
        }

        if (rise) PositionGoal.Y = AimGoal.Y + lift;
        Approach(ref Position, PositionGoal, positionRate, positionMost);
        if (rise)
        {
            //the goal kept between the near and far leash, measured level
            Vector2 level = new(PositionGoal.X - AimGoal.X, PositionGoal.Z - AimGoal.Z);
            float span = level.Length();
            // A goal straight above the aim has no level bearing, and the near clamp then leaves
            // it at the aim's X and Z.
            if (span > 1e-6f) level /= span;
            if (span < minSpan)
                PositionGoal = new Vector3(AimGoal.X + (minSpan * level.X), PositionGoal.Y, AimGoal.Z + (minSpan * level.Y));
            if (leash < span)
                PositionGoal = new Vector3(AimGoal.X + (leash * level.X), PositionGoal.Y, AimGoal.Z + (leash * level.Y));
        }

        //the camera kept at the near leash from the aim
        Vector3 off = new(Position.X - Aim.X, 0, Position.Z - Aim.Z);
        if (SpherePhysics.Normalize(ref off) < minSpan)
        {
            Position.X = Aim.X + (off.X * minSpan);
            Position.Z = Aim.Z + (off.Z * minSpan);
        }

        //held off the walls themselves
        if (SpherePhysics.Sweep(world, from, Position, 0.25f, true, out Vector3 hit, out Vector3 normal))
            Position = hit + (normal * 0.25f);

        //turned a degree a step toward the goal's bearing, at its own distance
        Vector2 rub = new Vector2(Position.X - Aim.X, Position.Z - Aim.Z);
        Vector2 out_ = new Vector2(PositionGoal.X - Aim.X, PositionGoal.Z - Aim.Z);
        float down = rub.Length();
        if (down > 1e-6f && out_.LengthSquared() > 1e-12f)
        {
            Vector2 shoved = Facing.Turn(rub, out_, MathF.PI / 180) * down;
            Position.X = Aim.X + shoved.X;
            Position.Z = Aim.Z + shoved.Y;
        }

        if (_rescueWait > 0) _rescueWait--;
        // Rescues only when the lens has nearly reached a goal the aim cannot see, and at most
        // once every InteriorRescueTicks steps.
        if (rise && _rescueWait == 0 && Vector3.Distance(Position, PositionGoal) < 1 && SpherePhysics.Sweep(world, Aim, PositionGoal, 0.25f, true, out _, out _))
        {
            //a goal hidden from the aim is moved out behind him
            _rescueWait = InteriorRescueTicks;
            Vector2 outward = SafeNormalize.Of(back);
            Vector3 onward = new(AimGoal.X + (distance * outward.X), PositionGoal.Y, AimGoal.Z + (distance * outward.Y));
            // If the way out is also blocked, the goal stops where the sweep hit.
            PositionGoal = SpherePhysics.Sweep(world, Aim, onward, 0.25f, true, out Vector3 stopped, out _)
                ? stopped : onward;
        }

        Orient();
    }
}
