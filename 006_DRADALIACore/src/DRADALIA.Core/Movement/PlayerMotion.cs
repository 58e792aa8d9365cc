using System;
using System.Numerics;
using DRADALIA.Core.Physics;

namespace DRADALIA.Core.Movement;

/// What the ground is allowed to do for a Modern body, and how its stride, its turn when setting off and its stop are measured.
public sealed record ModernRules(
    float FloorUp = 0.45f,
    float PlainLevelUp = 0.97f,
    float StepHeight = 0.5f,
    float SnapDown = 0.5f,
    bool PlainIsWall = true,
    float WallEdge = 0.75f,
    int Stride = 10,
    float SetOffTurn = 0.34906587f,
    float StopPace = 3f,
    float StopReach = 0.3f,
    float ClimbFrom = 0.2617994f,
    float ClimbTo = 1.0471976f,
    float ClimbSlowest = 0.5f)
{
    /// How much of its pace a body keeps on ground of the given angle:
    /// all of it up to ClimbFrom, falling off to ClimbSlowest at ClimbTo.
    public float Climb(float angle) => angle <= ClimbFrom ? 1f
        : 1f - (1f - ClimbSlowest) * MathF.Min(1f, (angle - ClimbFrom) / MathF.Max(ClimbTo - ClimbFrom, 0.001f));

    /// The same rules with the stride, the turn for setting off (given in degrees) and the stop taken from the body's catalogued entry.
    public ModernRules For(Plugins.Records.EntityBody? body) => body is null ? this : this with
    {
        Stride = body.Stride,
        SetOffTurn = body.SetOffTurn * MathF.PI / 180f,
        StopPace = body.StopPace,
        StopReach = body.StopReach
    };

    /// Whether ground of the given surface can hold a body standing on it, at the steepness measured where it stands.
    /// Surfaces 1 and 2 need PlainLevelUp when PlainIsWall is set, all others FloorUp.
    public bool Ground(int surface, float up) => up >= (PlainIsWall && surface is 1 or 2 ? PlainLevelUp : FloorUp);

    /// <summary>
    /// Repeats the parameter defaults, so both must be changed together. The angles are in radians:
    /// 20° for setting off, and 15° to 60° for climbing.
    /// </summary>
    public static readonly ModernRules Default = new(0.45f, 0.97f, 0.5f, 0.5f, true, 0.75f, 10, 0.34906587f, 3f, 0.3f, 0.2617994f, 1.0471976f, 0.5f);
}

/// What a player body asks for: the stick, and whether it sneaks or holds still.
public readonly record struct MoveInput(Vector2 Stick, bool Sneak = false, bool Held = false);

/// The body the player stands on, moved by either of the two designs behind [MovementMode].
public sealed class PlayerMotion
{
    public const float Radius = 0.5f;
    public const float FallLimit = 0.3f;
    public const float Floor = -50f;
    public const float Falling = -0.048f;
    public const int PinnedTicks = 15;

    // How far a falling body has to sink before it no longer counts as pinned; also the stick's dead zone.
    private const float PinnedDrop = 0.05f;

    private readonly FrameGate _frame = new(2);

    private float _pinnedFrom;
    private float _frameForward;
    private float _physicsTicks;

    /// How long the body has stayed put while still falling, in the Classic mode.
    public int Pinned { get; private set; }

    public PlayerMotion(Vector3 position, Vector2 heading)
    {
        Body = new Body(position, Radius, 1f) { Heading = Vector2.Normalize(heading) };
    }

    public Body Body { get; }

    /// Which of the two movement designs the player body is using.
    /// Switching resets the pinned count.
    public MovementMode Movement
    {
        get => Body.Movement;
        set { if (value == Body.Movement) return; Body.Movement = value; Pinned = 0; }
    }

    /// The rules Modern walks the body by.
    public ModernRules Rules { get => Body.Rules; set => Body.Rules = value; }

    public CollisionSphere Sphere => Body.Sphere;

    /// Whether the body has the ground under it.
    /// Modern answers from its own ground state, Classic from the sphere's contact.
    public bool Grounded => Movement == MovementMode.Modern
        ? Body.Modern.OnGround
        : Sphere.Touching && Sphere.ContactNormal.Y > 0.5f && Sphere.Velocity.Y > Falling;

    /// Whether the last step fell too fast or dropped below the floor.
    public bool FellOut { get; private set; }

    /// Where the body is pointing.
    public Vector2 Heading { get => Body.Heading; set => Body.Heading = value; }

    public int Request => Body.Request;

    /// Which way the body is turning to while the stick is released.
    public Vector2? TurnTo { get; private set; }

    /// The request the server has asked for, taken on the next step, or null for none.
    public int? Asked { get; set; }

    /// Sets the way to turn to with no stick down, or clears it for a zero heading.
    public void Face(Vector2 heading) => TurnTo = heading.LengthSquared() > 1e-12f ? Vector2.Normalize(heading) : null;

    /// The scale on how fast the body moves.
    public float Pace { get => Body.Pace; set => Body.Pace = value; }

    public Vector3 Feet => Sphere.Position - new Vector3(0f, Sphere.Radius, 0f);

    public void Step(CollisionWorld world, MoveInput input, Vector2 look, IRootMotion? animation)
    {
        Control(input, look);

        if (Movement == MovementMode.Modern)
        {
            Body.Modern.Step(world, animation, true);

            FellOut = Sphere.Velocity.Y < -FallLimit || Sphere.Position.Y < Floor;
            // Lift is only called when the body has fallen out.
            if (FellOut) { Sphere.Velocity = Vector3.Zero; Body.Modern.Lift(); }
            return;
        }

        // Root motion builds up on every call but is only applied on the steps the gate lets
        // through.
        _frameForward += Body.Animate(animation, 1f, 1f);

        if (!_frame.Tick()) return;

        float forward = _frameForward;
        _frameForward = 0f;

        // Adds 2 × Pace per gated step and always runs at least one tick, carrying the fraction
        // forward. With Pace 0.75 it runs 1 tick and keeps 0.5, then 2 ticks. With Pace 0.25 it
        // still runs 1 tick and the remainder is clamped to 0, so a low pace never stalls the
        // body.
        _physicsTicks += 2f * Pace;
        int ticks = Math.Max(1, (int)_physicsTicks);
        _physicsTicks = Math.Max(0f, _physicsTicks - ticks);

        float before = Sphere.Position.Y;
        SpherePhysics.Step(world, Sphere, ticks);

        // On surfaces 1 and 2 with ground close below, the body keeps the height it had before the physics step.
        if (Sphere.Surface is 1 or 2
            && SpherePhysics.Ground(world, Sphere.Position, Radius, PinnedDrop)
            && Sphere.Position.Y < before)
            Sphere.Position.Y = before;

        Body.Press();

        // Pinned starts at 2 on the first falling step and records the height from before that
        // step. It grows by 2 while the body stays within PinnedDrop of that height, and drops to
        // 0 once it sinks further or stops falling.
        if (Sphere.Velocity.Y > Falling) Pinned = 0;
        else if (Pinned == 0) { Pinned = 2; _pinnedFrom = before; }
        else Pinned = Sphere.Position.Y > _pinnedFrom - PinnedDrop ? Pinned + 2 : 0;

        // A falling body loses its horizontal velocity and takes no forward motion until Pinned
        // reaches PinnedTicks. With the count going 2, 4, … 16, forward motion comes back on the
        // eighth pinned step in a row.
        if (Sphere.Velocity.Y <= Falling && Pinned < PinnedTicks) { Sphere.Velocity.X = Sphere.Velocity.Z = 0f; }
        else Body.Advance(forward);

        FellOut = Sphere.Velocity.Y < -FallLimit || Sphere.Position.Y < Floor;
        if (FellOut) Sphere.Velocity = Vector3.Zero;
    }

    private void Control(MoveInput input, Vector2 look)
    {
        // Asked is used for one step only, and Request falls back to 0 on every other step, even
        // while the body is held.
        Body.Request = Asked ?? 0;
        Asked = null;

        if (input.Held) return;

        float length = input.Stick.Length();
        if (length <= PinnedDrop)
        {
            // No stick down, so the body only turns to where it was told to face.
            if (TurnTo is { } toward)
            {
                // Turning in place with no stick down clears any request.
                Body.Request = 0;
                if (Body.TurnToward(toward)) TurnTo = null;
            }
        }
        else
        {
            TurnTo = null;

            // The stick, with X flipped, is rotated by the look into a direction to go.
            Vector2 flipped = new(-input.Stick.X, input.Stick.Y);
            Vector2 direction = Vector2.Normalize(Facing.Rotate(flipped, look.X, look.Y));

            Body.Go(length, direction, input.Sneak, Body.SetOffTurn);
        }
    }
}
