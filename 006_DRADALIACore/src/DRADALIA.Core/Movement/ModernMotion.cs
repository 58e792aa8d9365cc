/*
 * Moves a sphere-shaped body by one step each time Step is called, taking forward distance from
 * root motion and then resolving it against a collision world. The horizontal move is smoothed and
 * aimed along the heading, then the body is pushed out of overlaps. A grounded body slides along
 * the ground plane, may step up or squeeze over blockers, and snaps down. An airborne body falls
 * under a fixed per-step gravity, slides off walls and lands on walkable hits. Ground normal,
 * surface and height carry over between steps, and Begin should be called before the first Step to
 * set them.
 */
using System.Numerics;
using DRADALIA.Core.Physics;
using SphereCast = DRADALIA.Core.Physics.SphereCast;

namespace DRADALIA.Core.Movement;

internal sealed class ModernMotion
{
    private Body _body;

    /// <summary>
    /// Once vertical air velocity drops to this value or lower, horizontal input is dropped for the
    /// step.
    /// </summary>
    private const float Falling = -0.048f;

    /// <summary>
    /// Gap left in front of every hit, so a moved sphere ends just short of touching.
    /// </summary>
    private const float Skin = 0.005f;

    /// <summary>
    /// Most cast-and-slide passes per move; leftover motion after the last pass is discarded.
    /// </summary>
    private const int Slides = 4;

    private const float SqueezeStep = 0.1f;

    private const float MinStep = 0.02f;

    /// <summary>
    /// Lowest usable normal Y; also the floor for slope divisors, and the least useful lift or
    /// improvement ratio.
    /// </summary>
    private const float LipUp = 0.05f;

    private const float LipStand = 0.7f;

    /// <summary>
    /// This step's intended horizontal move, read by Ground to judge shallow lips against the
    /// direction of travel.
    /// </summary>
    private Vector3 _across;

    private const float SteepestMove = 2.5f;

    private const float TriggerMargin = 0.02f;

    private bool _settingOff;

    /// <summary>
    /// Distance covered so far while stopping, capped at Rules.StopReach.
    /// </summary>
    private float _stopped;
    private bool _onGround;
    private Vector3 _groundNormal;

    private int _groundSurface;
    /// <summary>
    /// Y of the last grounded position; negative infinity while unknown, which turns off squeezing
    /// in the air.
    /// </summary>
    private float _groundHeight;
    /// <summary>
    /// Cached delegate for Ground, so the method group is converted only once.
    /// </summary>
    private Func<SphereCast.Hit, bool> _ground;
    /// <summary>
    /// Position at the end of the last Step; NaN after Begin, so it never compares equal.
    /// </summary>
    private Vector3 _left;
    /// <summary>
    /// XZ part of the last grounded move that was not achieved.
    /// </summary>
    private Vector2 _pressed;
    private SphereCast.SoftEdges _edges;
    private ModernRules _edgesFor;

    /// <summary>
    /// Eased slope factor handed to Body.Animate; eases 15% of the way toward its target each step.
    /// </summary>
    private float _climb;
    private const float ClimbEase = 0.15f;

    public ModernMotion(Body body)
    {
        _body = body;
        _stride = Array.Empty<float>();
        _settingOff = true;
        _groundNormal = Vector3.UnitY;
        _groundHeight = float.NegativeInfinity;
        _left = new Vector3(float.NaN);
        _climb = 1f;
    }

    private CollisionSphere Sphere => _body.Sphere;
    private Body Body => _body;
    private Vector2 Heading => _body.Heading;
    private ModernRules Rules => _body.Rules;
    private float Radius => _body.Sphere.Radius;

    private SphereCast.SoftEdges Edges
    {
        get
        {
            // Rebuilt whenever Rules is replaced, because the lambda captures that rules instance.
            if (_edges is null || !ReferenceEquals(_edgesFor, Rules))
            {
                var rules = _edgesFor = Rules;
                _edges = new SphereCast.SoftEdges(
                    (surface, up) => !rules.Ground(surface, up), rules.WallEdge);
            }

            return _edges;
        }
    }

    public bool OnGround => _onGround;

    public bool SettingOff => _settingOff;

    /// <summary>
    /// The unfinished push is only added while the sphere still sits where the last Step left it.
    /// </summary>
    public Vector2 Aim => new Vector2(Sphere.Position.X, Sphere.Position.Z)
        + (Sphere.Position == _left ? _pressed : Vector2.Zero);

    public void Begin(bool grounded)
    {
        _onGround = grounded;
        _groundNormal = Vector3.UnitY;
        _groundSurface = Sphere.Surface;
        // Negative infinity for an airborne start keeps Fly from squeezing upward.
        _groundHeight = grounded ? Sphere.Position.Y : float.NegativeInfinity;
        _left = new Vector3(float.NaN);
    }

    /// <summary>
    /// The next Step then takes the airborne path, using the sphere's current velocity.
    /// </summary>
    public void Lift()
    {
        _onGround = false;
    }

    /// <summary>
    /// A hit counts as ground if the rules accept its surface and it is on a face, or stands at
    /// least 0.7 up, or is a shallow lip (at least 0.05 up) that faces the move.
    /// </summary>
    private bool Ground(SphereCast.Hit hit) => Rules.Ground(hit.Surface, hit.Face.Y)
        && (hit.OnFace || hit.Normal.Y >= LipStand
            || hit.Normal.Y >= LipUp && Into(hit.Normal, _across));

    private static bool Into(Vector3 normal, Vector3 across)
    {
        var underFoot = new Vector2(normal.X, normal.Z);
        var along = new Vector2(across.X, across.Z);
        // True when the horizontal normal points more than 120° away from the move; a zero vector
        // on either side gives false.
        return Vector2.Dot(underFoot, along) < -0.5f * underFoot.Length() * along.Length();
    }

    public void Step(CollisionWorld world, IRootMotion animation, bool driven)
    {
        var sphere = Sphere;
        var stopping = driven && Body.StoppingStep;
        // While stopping, the pace is Rules.StopPace and no slope factor is targeted.
        float forward = Body.Animate(animation, stopping ? Rules.StopPace : 1f, Climb(driven && !stopping));
        if (stopping)
        {
            // Example: StopReach 0.3, _stopped 0.25, forward 0.1 gives 0.05, and every later
            // stopping step gives 0.
            forward = MathF.Min(forward, MathF.Max(0f, Rules.StopReach - _stopped));
            _stopped += forward;
        }
        else
        {
            _stopped = 0f;
        }

        // Stays true while forward is zero, until a request appears; any nonzero forward clears
        // it.
        _settingOff = forward == 0f && (_settingOff || Body.Request == 0);

        var across = new Vector3(Heading.X, 0, Heading.Y) * (Speed(forward, stopping || Body.MovingStates == 1) * _body.Scale);
        _across = across;
        var left = sphere.Position;
        var position = left;
        // The final flag is true when something moved the sphere since the last Step, or on the
        // first Step after Begin.
        SphereCast.PushOut(world, ref position, Radius, sphere.IgnoresSeeThrough,
            Edges, position != _left);
        // Reset here so that only this step's casts can set it.
        sphere.Touching = false;

        Vector3? ridden = null;
        if (_onGround)
        {
            // Planned target, kept to work out how much of the move was blocked.
            ridden = position + across;
            Walk(world, ref position, across);
            _onGround = Snap(world, ref position, Rules.SnapDown);
            sphere.Velocity = Vector3.Zero;
        }
        else
        {
            var air = sphere.Velocity;
            if (air.Y <= Falling)
                across = Vector3.Zero;
            // Fixed gravity, applied every airborne step.
            air.Y -= 0.003f;
            Fly(world, ref position, ref air, across);
            // Only checked while not rising, so a jump is not snapped back to the floor.
            if (!_onGround && air.Y <= 0f)
                _onGround = Snap(world, ref position, MinStep);
            sphere.Velocity = _onGround
                ? Vector3.Zero
                : air;
        }
        // A NaN or infinite result discards the whole step and keeps the old position.
        if (!float.IsFinite(position.X + position.Y + position.Z))
        {
            sphere.Velocity = Vector3.Zero;
            position = sphere.Position;
        }

        sphere.Position = position;
        _body.KeepInBounds();
        // Recorded after KeepInBounds, so the Aim and PushOut checks compare against the clamped
        // position.
        _left = sphere.Position;
        _pressed = ridden is { } head ? new Vector2(head.X - _left.X, head.Z - _left.Z) : Vector2.Zero;
        if (_onGround)
        {
            sphere.Touching = true;
            sphere.ContactNormal = _groundNormal;
            sphere.Surface = _groundSurface;
            _groundHeight = position.Y;
        }
        else if (!sphere.Touching)
        {
            // No ground and no hit this step, so the surface is cleared.
            sphere.Surface = 0;
        }
        // Refilled with everything within TriggerMargin of the final position.
        sphere.Trod.Clear();
        SphereCast.Touched(world, sphere.Position, Radius, TriggerMargin, sphere.Trod);
    }

    private float Climb(bool driven)
    {
        float target = 1f;
        if (driven && _onGround && Body.Request != 0)
        {
            Vector3 n = _groundNormal;
            // Slope angle along the heading: the rise per unit of horizontal travel on the current
            // ground plane, fed to atan.
            target = Rules.Climb(MathF.Atan(-(n.X * Heading.X + n.Z * Heading.Y) / MathF.Max(n.Y, LipUp)));
        }

        // Example: _climb 1 and target 0.5 gives 1 + (0.5 − 1) × 0.15 = 0.925.
        return _climb += (target - _climb) * ClimbEase;
    }

    /// <summary>
    /// Ring buffer of recent forward values, with count, next write slot and running sum.
    /// </summary>
    private float[] _stride;
    private int _strideCount;
    private int _strideNext;
    private float _strideSum;

    /// <summary>
    /// Returns forward averaged over the last Rules.Stride steps, so the speed changes smoothly.
    /// </summary>
    private float Speed(float forward, bool own)
    {
        var frames = Rules.Stride;
        // Averaging is bypassed and reset when the window is 1 or less, when the motion is the
        // body's own, or when forward is zero and there is nothing to average or no request.
        if (frames <= 1 || own || (forward == 0 && (_strideCount == 0 || Body.Request == 0)))
        {
            _strideCount = 0;
            _strideNext = 0;
            _strideSum = 0;
            return forward;
        }

        // A changed window size drops the history.
        if (_stride.Length != frames)
        {
            _stride = new float[frames];
            _strideCount = 0;
            _strideNext = 0;
            _strideSum = 0;
        }

        // Example with 3 frames: 0.3, 0.6, 0.9 average to 0.6; a following 0 removes 0.3 and
        // averages to 0.5.
        if (_strideCount == frames)
            _strideSum -= _stride[_strideNext];
        else
            _strideCount++;

        _stride[_strideNext] = forward;
        _strideSum += forward;
        _strideNext = (_strideNext + 1) % frames;
        return _strideSum / _strideCount;
    }

    private void Walk(CollisionWorld world, ref Vector3 position, Vector3 across)
    {
        var ground = _groundNormal;
        var stepped = false;
        var start = position;
        Vector3 full = across;
        position = start;
        Vector3? olds = default;
        var turns = 0;
        // Each pass follows the ground plane, moves up to the first hit and keeps only the unused
        // share of the move.
        for (var slides = 0; slides < Slides && across.LengthSquared() > 1e-10f; slides++)
        {
            var step = AlongGround(across, ground);
            if (!Cast(world, position, step, out var hit))
            {
                position += step;
                break;
            }

            position += Short(step, hit.Share);
            across *= 1f - hit.Share;
            Touch(hit);
            // Ground hits update the plane for the remaining motion instead of blocking it.
            if (Ground(hit))
            {
                (ground, _groundSurface) = (hit.Normal, hit.Surface);
                continue;
            }

            // Step-up is tried only at the first blocking hit; on success it has already placed
            // the body.
            if (!stepped)
            {
                stepped = true;
                if (StepUp(world, ref position, across, ref ground)) return;
            }

            // Counts distinct walls; normals within about 25° of the previous one count as the
            // same wall.
            if (olds is not { } old || Vector3.Dot(old, hit.Normal) < 0.9f)
            {
                olds = hit.Normal;
                turns++;
            }

            // Into a wall, the rest of the move runs along the ground-wall crease, flattened so
            // that Step does not set height.
            var bent = AlongCrease(AlongGround(across, ground), ground, hit.Normal);
            bent.Y = 0;
            across = bent;
        }

        _groundNormal = ground;

        // With two or more walls and under a quarter of the intended progress, the body is wedged:
        // it replays the move with soft edges and, failing that, tries to squeeze over.
        if (turns >= 2 && Vector3.Dot(position - start, full) < 0.25f * full.LengthSquared()
            && !Slip(world, start, ref position, full))
            Squeeze(world, ref position, full, Rules.StepHeight);
    }

    /// <summary>
    /// Replays a whole move from the start with soft-edge casts and no contact updates.
    /// </summary>
    private bool Slip(CollisionWorld world, Vector3 from, ref Vector3 position, Vector3 across)
    {
        var (start, rest) = (from, across);
        var ground = _groundNormal;
        for (var slides = 0; slides < Slides && across.LengthSquared() > 1e-10f; slides++)
        {
            var step = AlongGround(across, ground);
            if (!Cast(world, start, step, out var hit, soft: true))
            {
                start += step;
                break;
            }

            start += Short(step, hit.Share);
            across *= 1f - hit.Share;
            if (Ground(hit))
            {
                ground = hit.Normal;
                continue;
            }

            var bent = AlongCrease(AlongGround(across, ground), ground, hit.Normal);
            bent.Y = 0;
            across = bent;
        }

        // The replay wins only if it gets at least 5% of the move's length further along than the
        // current result.
        if (Vector3.Dot(start - position, rest) < LipUp * rest.LengthSquared())
            return false;

        position = start;
        _groundNormal = ground;
        return true;
    }

    private bool Squeeze(CollisionWorld world, ref Vector3 position, Vector3 across, float most)
    {
        // Tries lifts of 0.1, 0.2 … up to the smaller of most and StepHeight; the 0.001 absorbs
        // float drift in the sum. A negative limit tries nothing.
        for (var height = SqueezeStep; height <= MathF.Min(most, Rules.StepHeight) + 0.001f; height += SqueezeStep)
        {
            var up = new Vector3(0, height, 0);
            // A ceiling above ends the search, since higher lifts would pass through it.
            if (Cast(world, position, up, out _)) break;
            if (!Cast(world, position + up, across, out _))
            {
                position += up + across;
                return true;
            }
        }

        return false;
    }

    private bool StepUp(CollisionWorld world, ref Vector3 position, Vector3 across, ref Vector3 normal)
    {
        var height = Rules.StepHeight;
        var up = new Vector3(0, height, 0);
        // Lift is the clear headroom, up to StepHeight.
        var lift = Cast(world, position, up, out var high) ? Short(up, high.Share).Y : height;
        if (lift < LipUp) return false;

        var top = position + new Vector3(0, lift, 0);
        var end = top + (Cast(world, top, across, out var far)
            ? Short(across, far.Share) : across);
        // No horizontal progress at the top means nothing can be gained.
        if (new Vector2(end.X - top.X, end.Z - top.Z).LengthSquared() < 1e-08f)
            return false;

        // Drops the lift plus 0.01 so that the original floor level is reachable.
        var down = new Vector3(0, -(lift + 0.01f), 0);
        var landing = end;
        if (!Land(world, ref landing, -down.Y, out var ground)) return false;
        // The landing must be at least MinStep higher, and its contact point (the center minus
        // normal × radius) no higher than StepHeight above the old bottom.
        if (landing.Y < position.Y + MinStep || (landing - ground.Normal * Radius).Y > position.Y - Radius + height)
            return false;
        position = landing;
        (normal, _groundSurface) = (ground.Normal, ground.Surface);
        Touch(ground);
        return true;
    }

    /// <summary>
    /// Casts down by depth and, on finding ground, takes its normal and surface.
    /// </summary>
    private bool Snap(CollisionWorld world, ref Vector3 position, float depth)
    {
        if (!Land(world, ref position, depth, out var ground))
            return false;
        (_groundNormal, _groundSurface) = (ground.Normal, ground.Surface);
        Touch(ground);
        return true;
    }

    private bool Land(CollisionWorld world, ref Vector3 position, float depth, out SphereCast.Hit ground)
    {
        var down = new Vector3(0, -depth, 0);
        // Two casts: one filtered to ground, and a plain one that finds the nearest hit of any
        // kind.
        if (!SphereCast.Cast(world, position, down, Radius, Sphere.IgnoresSeeThrough,
                _ground ??= Ground, out ground, _ground) || !Cast(world, position, down, out var probe))
            return false;
        // If the nearest hit is more than 0.01 closer than the ground hit, it must itself be a
        // walkable off-face slope, else landing fails.
        if ((ground.Share - probe.Share) * depth > 0.01f)
        {
            if (probe.OnFace || probe.Normal.Y < LipUp || !Rules.Ground(probe.Surface, probe.Face.Y))
                return false;
            ground = probe;
        }

        // Stops at the nearest hit, a Skin gap above it.
        position += Short(down, probe.Share);
        return true;
    }

    private void Fly(CollisionWorld world, ref Vector3 position, ref Vector3 velocity, Vector3 across)
    {
        var full = velocity + across;
        var start = position;
        Vector3? already = default;
        var turns = 0;
        for (var slides = 0; slides < Slides && full.LengthSquared() > 1e-10f; slides++)
        {
            if (!Cast(world, position, full, out var hit))
            {
                position += full;
                break;
            }

            position += Short(full, hit.Share);
            full *= 1f - hit.Share;
            Touch(hit);
            // A walkable hit while moving down lands the body, and the rest of the move follows
            // the new plane with no velocity.
            if (Ground(hit) && velocity.Y <= 0f)
            {
                (_onGround, _groundNormal, _groundSurface) = (true, hit.Normal, hit.Surface);
                velocity = Vector3.Zero;
                var bent = full;
                bent.Y = 0;
                full = AlongGround(bent, hit.Normal);
                continue;
            }

            if (already is not { } old || Vector3.Dot(old, hit.Normal) < 0.9f)
            {
                already = hit.Normal;
                turns++;
            }
            // Velocity and remaining motion both lose the part that pushes into the wall.
            velocity = Off(velocity, hit.Normal);
            full = Off(full, hit.Normal);
        }

        // A wedged airborne body may squeeze over, but no higher than StepHeight above its last
        // ground height.
        if (!_onGround && turns >= 2 && across.LengthSquared() > 1e-10f
            && Vector3.Dot(position - start, across) < 0.25f * across.LengthSquared()
            && Squeeze(world, ref position, across, _groundHeight + Rules.StepHeight - position.Y))
            velocity = Vector3.Zero;
    }

    /// <summary>
    /// Example: a move of length 1 and share 0.5 gives length 0.495; short moves clamp to zero.
    /// </summary>
    private static Vector3 Short(Vector3 move, float share)
    {
        var length = move.Length();
        return length < 1e-06f ? Vector3.Zero : move * (MathF.Max(0, share * length - Skin) / length);
    }

    private bool Cast(CollisionWorld world, Vector3 from, Vector3 move, out SphereCast.Hit hit,
        bool soft = false) => SphereCast.Cast(world, from, move, Radius,
        Sphere.IgnoresSeeThrough, _ground ??= Ground, out hit, null, soft ? Edges : null);

    private void Touch(SphereCast.Hit hit)
    {
        (Sphere.Touching, Sphere.ContactNormal) = (true, hit.Normal);
    }

    /// <summary>
    /// Adds the vertical rise that keeps a horizontal move on the plane with the given normal.
    /// </summary>
    private static Vector3 AlongGround(Vector3 across, Vector3 normal)
    {
        var length = new Vector2(across.X, across.Z).Length();
        // Example: across (1,0,0) with normal (−0.6,0.8,0) gives rise 0.75. The divisor is floored
        // at 0.05 for near-vertical normals.
        float rise = -(normal.X * across.X + normal.Z * across.Z) / MathF.Max(normal.Y, LipUp);
        float cap = SteepestMove * length;
        // Climbs steeper than 2.5 per unit are scaled down as a whole, so Y equals the cap and the
        // horizontal part shrinks with it; descents are only clamped.
        if (rise > cap)
        {
            Vector3 flat = across;
            flat.Y = rise;
            return flat * (cap / rise);
        }

        Vector3 moving = across;
        moving.Y = MathF.Max(rise, -cap);
        return moving;
    }

    private static Vector3 AlongCrease(Vector3 move, Vector3 ground, Vector3 wall)
    {
        // Motion away from or along the wall is left unchanged.
        if (Vector3.Dot(move, wall) >= 0) return move;
        var crease = Vector3.Cross(ground, wall);
        var length = crease.Length();
        // Parallel ground and wall have no crease, so the motion stops.
        if (length < 0.0001f) return Vector3.Zero;
        crease /= length;
        return crease * Vector3.Dot(move, crease);
    }

    /// <summary>
    /// Removes the horizontal part going into a wall; a normal with no horizontal part leaves the
    /// move unchanged.
    /// </summary>
    private static Vector3 AlongWall(Vector3 across, Vector3 normal)
    {
        var nx = new Vector3(normal.X, 0, normal.Z);
        var length = nx.Length();
        if (length < 0.0001f) return across;
        nx /= length;
        var outward = Vector3.Dot(across, nx);
        return outward < 0 ? across - nx * outward : across;
    }

    private static Vector3 Off(Vector3 move, Vector3 normal)
    {
        var along = AlongWall(move with { Y = 0 }, normal);
        var climb = new Vector3(0, move.Y, 0);
        var up = Vector3.Dot(climb, normal);
        // Vertical motion into the surface loses that part along the normal; on a slope this adds
        // a horizontal slide.
        if (up < 0) climb -= normal * up;
        return along + climb;
    }
}
