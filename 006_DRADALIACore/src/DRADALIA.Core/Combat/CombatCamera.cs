using System.Linq;
using System.Numerics;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Chunks;

namespace DRADALIA.Core.Combat;

/// <summary>
/// Combat's camera (COMBAT.md §14). Every leashed combat camera shares one table of leash numbers;
/// aiming a placement narrows the window to 8 m – 16 m.
///
/// The arena's floor is probed under the camera each tick, and the camera is lifted so it never dips
/// below <see cref="FloorClearance"/> above the last floor found.
/// </summary>
public sealed class CombatCamera
{
    public static readonly LeashNumbers Numbers = new(4f, 10f, 0.5f, 8f, 2f, 8f, 16f, 32f, 1f, 0.5f);
    /// <summary>
    /// The record copy keeps every other leash number and changes only the window to 8 m – 16 m.
    /// </summary>
    public static readonly LeashNumbers Aiming = Numbers with { Near = 8f, Far = 16f };

    public const float Behind = 8f;
    public const float BehindRise = 1.5f;
    public const float EnemyTurnNear = 4f;

    /// <summary>
    /// The camera's hold above the nearest solid floor beneath it.
    /// </summary>
    public const float FloorClearance = 1f;

    /// <summary>
    /// The radius of the sphere swept down through the camera to find the floor.
    /// </summary>
    public const float FloorProbe = 0.5f;

    /// <summary>
    /// How many ticks a floor hit is held after the probe last found it.
    /// </summary>
    public static readonly int FloorTicks = Cadence.Frames(10);

    // The pull-back placement behind a body, away from what it looks at: 4 m out, 1.5 m above.
    public const float PullBackBehind = 4f;
    public const float PullBackRise = 1.5f;
    private Body? _lastOwner;

    /// <summary>
    /// The last floor hit: the ticks it is still held for (0 = none) and its height.
    /// </summary>
    private int _floorTimer;
    private float _floorY;

    // Gliding between two combatants: a close pair is framed from the side of their midpoint, 6 m out and
    // 2 m up; a goal further than GlideJump away is jumped to.
    public const float GlideSide = 6f;
    public const float GlideRise = 2f;
    public const float GlideJump = 15f;
    private GlideState? _glide;

    private bool _placing = true;

    public CombatCamera(Vector3 owner, Vector2 look)
    {
        Camera = new FollowCamera(owner, look) { Mode = CameraMode.Interior };
        Camera.PlaceAt(owner);
    }

    public FollowCamera Camera { get; }

    /// <summary>
    /// Step the camera once. The first step places it behind the current non-hostile combatant (else the
    /// first one), facing away from its nearest opponent. A pending glide takes over the step; otherwise
    /// the camera follows the camera owner on the leash, rides the aim of an area or thrown placement,
    /// pulls back behind an attacker whose anchor is more than 5 m away, and for a hostile mover is placed
    /// back on its position goal, kept at least 4 m from the aim.
    /// </summary>
    public void Step(Battle battle)
    {
        CollisionWorld world = battle.World;
        // The first step snaps behind the current non-hostile combatant, else the first one, facing away
        // from its nearest opponent.
        if (_placing)
        {
            Combatant? who = battle.Current is { Hostile: false } current
                ? current
                : battle.Combatants.FirstOrDefault();
            if (who != null && NearestOpponent(battle, who.Body) is { } nearest)
            {
                PlaceBehind(who.Body, nearest, now: true);
            }

            // Cleared whether or not a placement was found; the null owner makes the next
            // non-hostile turn set its own pull-behind goal.
            _placing = false;
            _lastOwner = null;
        }

        if (_glide is { } glide)
        {
            Glide(world, glide);
            // A glide replaces the whole step until Reset drops it; nothing else here clears it.
            return;
        }

        if (battle.Current is not { } mover)
        {
            return;
        }

        Body body = mover.Body;
        // The body a leashed camera follows with its facing: the camera owner when it is not freed, else
        // the current combatant.
        Combatant? cameraOwner = battle.CameraOwner;
        Body owner = cameraOwner is { Freed: false } owning ? owning.Body : body;
        bool hostile = mover.Hostile;
        // The cast to object makes this a reference comparison, so the pull-behind goal is set
        // once each time the turn passes to a different non-hostile body, not every tick.
        if (!hostile && _lastOwner != (object)body)
        {
            _lastOwner = body;
            if (NearestOpponent(battle, body) is { } opponent)
            {
                PlaceBehind(body, opponent, now: false);
            }
        }

        LeashNumbers numbers = Numbers;
        Vector3 ownerAnchor = owner.Sphere.Position;
        // The position goal is read before the leash step moves it; a hostile mover's camera is
        // put back on this earlier goal below.
        Vector3 aim = Camera.PositionGoal;
        bool leash = true;
        bool goalHome = hostile;
        if (battle.State is CombatState.PlaceArea or CombatState.TargetThrown)
        {
            // Placement aiming: the camera anchors on the area or thrown aim on the arena floor, with the
            // aiming numbers.
            numbers = Aiming;
            Vector2 line = battle.State == CombatState.TargetThrown ? battle.ThrownAim : battle.AreaAim;
            Vector3 ground = battle.Arena.Origin + new Vector3(line.X, 0f, line.Y);
            // Only X and Z come from the aim, so the anchor keeps the owner's height.
            ownerAnchor = new Vector3(ground.X, ownerAnchor.Y, ground.Z);
            goalHome = false;
        }

        // A target attack whose anchor is more than 5 m from the attacker pulls the camera back behind the
        // attacker, off the leash.
        if (battle.State == CombatState.TargetAttack
            && Vector3.Distance(ownerAnchor, body.Sphere.Position) > 5f)
        {
            leash = false;
            goalHome = false;
            Camera.PositionGoal = PullBack(body.Sphere.Position, ownerAnchor);
        }

        Camera.StepLeashed(world, ownerAnchor, owner.Heading, numbers, leash);
        KeepInArena(world);

        if (goalHome)
        {
            float goalGap = Vector2.Distance(
                new Vector2(Camera.Aim.X, Camera.Aim.Z), new Vector2(aim.X, aim.Z));
            // A goal nearer than 4 m to the aim on the ground plane is pushed out to exactly 4 m
            // along the same line. With the aim at (0, 0) and the goal at (1, 0), the goal becomes
            // (4, 0).
            if (goalGap < EnemyTurnNear)
            {
                Vector2 away = new Vector2(aim.X, aim.Z) - new Vector2(Camera.Aim.X, Camera.Aim.Z);
                float length = away.Length();
                // Where goal and aim coincide, the zero length is not divided by; the goal then
                // sits on the aim's X and Z.
                away = length > 0f ? away / length : Vector2.Zero;
                aim = new Vector3(
                    Camera.Aim.X + EnemyTurnNear * away.X,
                    aim.Y,
                    Camera.Aim.Z + EnemyTurnNear * away.Y);
            }

            Camera.PlaceAt(aim);
            // The floor check runs again because PlaceAt can put the camera under the floor. Each
            // call counts the floor hold down once.
            KeepInArena(world);
            Camera.Orient();
        }
    }

    /// <summary>
    /// The back-of-the-head placement for a line away from a point: <see cref="PullBackBehind"/> out from a
    /// point <see cref="PullBackRise"/> above it, on the side facing away from <paramref name="away"/>.
    /// </summary>
    public static Vector3 PullBack(Vector3 from, Vector3 away)
    {
        Vector3 anchor = from + new Vector3(0f, PullBackRise, 0f);
        Vector3 back = anchor - away;

        // Where the point to face away from is the raised anchor itself, there is no direction to
        // go, so the anchor is returned. With from (0, 0, 0) and away (0, 1.5, -10), the result is
        // (0, 1.5, 4).
        return back.LengthSquared() > 0f ? anchor + PullBackBehind * Vector3.Normalize(back) : anchor;
    }

    /// <summary>
    /// Start a glide from one body to another; when the two are close the aim sits on their midpoint,
    /// raised by <paramref name="height"/>.
    /// </summary>
    public void StartGlide(Body from, Body to, float height)
    {
        _glide = new GlideState(from, to, height);
    }

    /// <summary>
    /// Drop a pending glide.
    /// </summary>
    public void Reset() => _glide = null;

    private void Glide(CollisionWorld world, GlideState glide)
    {
        if (!glide.Started)
        {
            glide.Started = true;
            Vector3 point = glide.From.Sphere.Position;
            Vector3 aim = glide.To.Sphere.Position;
            if (glide.From == glide.To)
            {
                // Gliding from a body to itself shifts the start 1 m on X so the pair has a
                // direction to frame from.
                point.X -= 1f;
            }

            // A pair further apart than 5 m is framed from behind the first, looking at the second; a
            // closer pair from the side of their midpoint.
            if (Vector3.Distance(point, aim) > 5f)
            {
                Camera.PositionGoal = PullBack(point, aim);
                Camera.AimGoal = aim;
            }
            else
            {
                Vector3 center = aim + (point - aim) / 2f + new Vector3(0f, glide.Height, 0f);
                Camera.AimGoal = center;
                Vector3 away = point - aim;
                away = SafeNormalize.Of(away, Vector3.UnitX);
                // The side nearer the camera's current position wins; the left one where both are equal.
                Vector3 left = new(center.X + (GlideSide * away.Z), center.Y + GlideRise, center.Z - (GlideSide * away.X));
                Vector3 right = new(center.X - (GlideSide * away.Z), center.Y + GlideRise, center.Z + (GlideSide * away.X));
                Camera.PositionGoal = Vector3.Distance(Camera.Position, left) <= Vector3.Distance(Camera.Position, right)
                    ? left : right;
            }

            // A goal further than GlideJump away is jumped to instead of glided.
            if (Vector3.Distance(Camera.Position, Camera.PositionGoal) > GlideJump)
            {
                Camera.PlaceAt(Camera.PositionGoal);
            }
        }

        // Clamping first lifts both the position and its goal, so the easing below cannot pull the
        // camera back under the floor.
        KeepInArena(world);
        Camera.Position = new Vector3(
            Camera.Position.X - ((Camera.Position - Camera.PositionGoal).X * Cadence.CompoundPerTick(0.125f)),
            Camera.Position.Y - ((Camera.Position - Camera.PositionGoal).Y * Cadence.CompoundPerTick(0.125f)),
            Camera.Position.Z - ((Camera.Position - Camera.PositionGoal).Z * Cadence.CompoundPerTick(0.125f)));
        // The aim eases toward its goal at its own rate of 0.25, while the position uses 0.125.
        Camera.Aim = new Vector3(
            Camera.Aim.X - ((Camera.Aim - Camera.AimGoal).X * Cadence.CompoundPerTick(0.25f)),
            Camera.Aim.Y - ((Camera.Aim - Camera.AimGoal).Y * Cadence.CompoundPerTick(0.25f)),
            Camera.Aim.Z - ((Camera.Aim - Camera.AimGoal).Z * Cadence.CompoundPerTick(0.25f)));
        Camera.Orient();
    }

    private static Body? NearestOpponent(Battle battle, Body body)
    {
        Body? nearest = null;
        // An opponent 10 km or more away is never chosen; with no hostile, active, unfreed
        // combatant the result is null.
        float best = 1e4f;
        foreach (Combatant other in battle.Combatants)
        {
            if (!other.Hostile || !other.Active || other.Freed)
            {
                continue;
            }

            float distance = Vector3.Distance(other.Body.Sphere.Position, body.Sphere.Position);
            if (distance < best)
            {
                best = distance;
                nearest = other.Body;
            }
        }

        return nearest;
    }

    private void PlaceBehind(Body body, Body opponent, bool now)
    {
        Vector3 position = body.Sphere.Position;
        Vector2 away = new(position.X - opponent.Sphere.Position.X, position.Z - opponent.Sphere.Position.Z);
        // The fallback passed is the zero vector, so a body standing on its opponent's X and Z
        // gets a placement straight above it.
        away = SafeNormalize.Of(away, default);
        // With the body at (0, 0, 0) and the opponent at (0, 0, -3), the placement is (0, 1.5, 8).
        Vector3 placement = new(
            position.X + (Behind * away.X), position.Y + BehindRise, position.Z + (Behind * away.Y));

        if (now)
        {
            Camera.AimAt(position);
            Camera.PlaceAt(placement);
        }
        else
        {
            Camera.PositionGoal = placement;
        }
    }

    private void KeepInArena(CollisionWorld world)
    {
        if (_floorTimer > 0)
        {
            _floorTimer--;
        }

        Vector3 position = Camera.Position;
        // The probe runs from 2 m above to 2 m below the camera. A floor lower than that is not
        // found, but the last hit keeps being used until its hold runs out.
        if (SpherePhysics.Sweep(
                world, position + new Vector3(0f, 2f, 0f), position - new Vector3(0f, 2f, 0f), FloorProbe, true,
                out Vector3 hit, out _))
        {
            _floorTimer = FloorTicks;
            _floorY = hit.Y;
        }
        else if (_floorTimer == 0)
        {
            return;
        }

        if (position.Y - _floorY < FloorClearance)
        {
            // The goal is lifted with the position so the next leash or glide step does not drag
            // the camera back down.
            Camera.Position.Y = Camera.PositionGoal.Y = _floorY + FloorClearance;
        }
    }

    private sealed class GlideState
    {
        public GlideState(Body from, Body to, float height)
        {
            From = from;
            To = to;
            Height = height;
        }

        public Body From { get; }

        public Body To { get; }

        public float Height { get; }

        public bool Started { get; set; }
    }
}
