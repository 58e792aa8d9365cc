using System.Numerics;
using DRADALIA.Core.Chunks;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Core.Physics;

/// <summary>
/// The sphere collision step. It moves the sphere on by gravity and velocity, then collides it
/// with everything near it. Pure maths with no engine, so it runs unchanged in the game, in a
/// test harness, or off to the side.
/// </summary>
public static class SpherePhysics
{
    /// <summary>
    /// This is the floor for Normalize's length and the threshold below which an edge test treats
    /// travel as parallel.
    /// </summary>
    public const float Epsilon = 0.000001f;

    // A query's answer doesn't survive the next one, so the work list is reused. No locks and no
    // per-call garbage once the list has grown to its size; each thread has its own.
    [ThreadStatic] static List<CollisionWorld.Triangle> _near;

    /// <summary>
    /// Velocity a sphere keeps after hitting each surface, as a fraction: all of it on surfaces 1
    /// and 2, none on any other.
    /// </summary>
    public static float SurfaceKeep(int surface)
    {
        switch (surface)
        {
            case 1:
            case 2:
                return 1f;
            default:
                return 0f;
        }
    }

    /// <param name="ticks">How many ticks' worth of gravity and velocity to apply before the
    /// sphere is collided with what is near it. A sphere that is touching, slow and has barely
    /// moved over those ticks is stopped and put back where it started.</param>
    public static void Step(CollisionWorld world, CollisionSphere s, int ticks = 1)
    {
        Vector3 start = s.Position;
        for (int tick = 0; tick < ticks; tick++)
        {
            // Velocity is updated before position each tick. Over two ticks the position gains
            // 2·velocity + 3·gravity.
            s.Velocity += s.Gravity;
            s.Position += s.Velocity;
        }
        // The search box is horizontal, so only the X/Z speed widens it. The radius plus one unit
        // adds a margin.
        float reach = new Vector2(s.Velocity.X, s.Velocity.Z).Length() + s.Radius + 1f;
        List<CollisionWorld.Triangle> triangles = _near ??= new();
        world.Near(s.Position.X - reach, s.Position.Z - reach, s.Position.X + reach, s.Position.Z + reach, triangles);
        // After this, Trod lists only triggers hit in this step.
        s.Trod.Clear();
        // Collide still reads last step's Touching for near contact and in Dampen. It is
        // overwritten only after the step is collided.
        s.Touching = Collide(s, triangles);
        // For example, 3 ticks give 0.006 × 3 = 0.018. A touching sphere that is slower than that
        // and has moved less than that is put back at its start.
        float tickDistance = ticks * 0.006f;
        if (s.Touching && s.Velocity.Length() < tickDistance && Vector3.Distance(start, s.Position) < tickDistance)
        {
            s.Velocity = Vector3.Zero;
            s.Position = start;
        }
    }

    /// <summary>
    /// The first surface found that a sphere travelling from <paramref name="from"/> to
    /// <paramref name="to"/> would strike. Only surfaces facing against the travel count;
    /// see-through ones can be skipped, and <paramref name="part"/> limits the search to one part.
    /// </summary>
    public static bool Sweep(CollisionWorld world, Vector3 from, Vector3 to, float radius, bool skipSeeThrough, out Vector3 point, out Vector3 normal, ChunkKey? part = null)
    {
        Vector3 delta = to - from;
        foreach (var t in Near(world, from, delta, radius, part))
        {
            if (skipSeeThrough && t.Has(CollisionFlags.SeeThrough))
                continue;
            // Triangles the travel leaves along their normal are skipped. Travel exactly parallel
            // to a face (dot of 0) is still tested.
            if (Vector3.Dot(delta, t.Normal) > 0f) continue;
            // The first triangle hit in list order is returned, which is not necessarily the
            // nearest one.
            if (SweepPlane(from, delta, radius, t, out point))
            {
                normal = t.Normal;
                return true;
            }
        }
        point = normal = Vector3.Zero;
        return false;
    }

    /// <summary>
    /// Nearest version of the above, limited to surfaces whose normal points up by at least
    /// <paramref name="minUp"/>.
    /// </summary>
    public static bool SweepNearest(CollisionWorld world, Vector3 from, Vector3 to, float radius, bool skipSeeThrough, float minUp, out Vector3 point, out Vector3 normal)
    {
        Vector3 delta = to - from;
        float best = float.MaxValue;
        point = normal = Vector3.Zero;
        foreach (var t in Near(world, from, delta, radius))
        {
            if (skipSeeThrough && t.Has(CollisionFlags.SeeThrough))
                continue;
            if (t.Normal.Y < minUp)
                continue;
            if (Vector3.Dot(delta, t.Normal) > 0f) continue;
            // Share is the fraction of the travel. Because the test is strict, the earlier
            // triangle wins a tie.
            if (!SweepPlane(from, delta, radius, t, out var p, out float share) || share >= best) continue;
            best = share;
            point = p;
            normal = t.Normal;
        }
        // Best stays at MaxValue only when nothing was struck.
        return best != float.MaxValue;
    }

    /// <summary>
    /// Are the feet coming down on something from <paramref name="position"/> to
    /// <paramref name="depth"/> below? Surfaces 1 and 2 don't count.
    /// </summary>
    public static bool Ground(CollisionWorld world, Vector3 position, float radius, float depth)
    {
        var delta = new Vector3(0, -depth, 0);
        foreach (var t in Near(world, position, delta, radius))
        {
            int surface = t.Surface;
            // These are the two surfaces SurfaceKeep lets keep full velocity.
            if (surface is 1 or 2) continue;
            if (SweepPlane(position, delta, radius, t, out _)) return true;
        }
        return false;
    }

    /// <summary>
    /// The triangles near a move of <paramref name="delta"/> from <paramref name="from"/>, widened
    /// by the radius and one unit; <paramref name="part"/> limits them to one part. The list is the
    /// thread's shared one and is overwritten by the next query.
    /// </summary>
    static List<CollisionWorld.Triangle> Near(CollisionWorld world, Vector3 from, Vector3 delta, float radius, ChunkKey? part = null)
    {
        float reach = new Vector2(delta.X, delta.Z).Length() + radius + 1f;
        List<CollisionWorld.Triangle> triangles = _near ??= new();
        world.Near(from.X - reach, from.Z - reach, from.X + reach, from.Z + reach, triangles, part);
        return triangles;
    }

    // ========================================================================== collision
    // Collides the sphere against each triangle in turn: its face, then its edges, then its corners.

    static bool Collide(CollisionSphere s, List<CollisionWorld.Triangle> triangles)
    {
        bool touching = false;
        for (int n = 0; n < triangles.Count; n++)
        {
            var t = triangles[n];
            if (s.IgnoresSeeThrough && t.Has(CollisionFlags.SeeThrough)) continue;
            // On a passable face, a hit still records the surface and any trigger, but there is no
            // bounce or push-out. Its edges and corners are never tested.
            bool jump = t.Has(CollisionFlags.Passable),
                 hit = false;
            if (MovingPlane(s.Position, s.Velocity, s.Radius, t, out float distance))
            {
                if (!jump)
                {
                    // Dampen compares against the previous ContactNormal, so ContactNormal is only
                    // replaced after it.
                    Bounce(ref s.Velocity, t.Normal);
                    // Distance is at most 0 here, so subtracting it moves the sphere out along the
                    // normal.
                    s.Position -= t.Normal * distance;
                    Dampen(s, SurfaceKeep(t.Surface), t.Normal);
                    s.ContactNormal = t.Normal;
                    touching = true;
                }
                hit = true;
            }
            else if (!jump)
            {
                // Near contact: within 0.005 of the radius while already touching still counts as
                // touching.
                if (MathF.Abs(distance - s.Radius) < 0.005f && s.Touching) touching = true;

                // Edges of the triangle.
                for (int edge = 0; edge < 3 && !hit; edge++)
                {
                    CollisionFlags flag;
                    switch (edge)
                    {
                        case 0: flag = CollisionFlags.EdgeAB; break;
                        case 1: flag = CollisionFlags.EdgeBC; break;
                        default: flag = CollisionFlags.EdgeCA; break;
                    }
                    if (!t.Has(flag)) continue;

                    // When Edge returns before its last step, distance keeps the value it had. The
                    // near-contact test below then reads that value.
                    if (Edge(s, t[edge], t[(edge + 1) % 3], ref distance, out Vector3 direction))
                    {
                        Bounce(ref s.Velocity, direction);
                        // Distance is below the radius, so this moves away from the edge. With
                        // radius 1 and distance 0.7, the move is 0.3.
                        s.Position += direction * (distance - s.Radius);
                        Dampen(s, SurfaceKeep(t.Surface), direction);
                        s.ContactNormal = direction;
                        touching = hit = true;
                    }
                    else if (MathF.Abs(distance - s.Radius) < 0.005f && s.Touching)
                    {
                        touching = true;
                    }
                }

                // Corners.
                for (int corner = 0; corner < 3 && !hit; corner++)
                {
                    CollisionFlags flag;
                    switch (corner)
                    {
                        case 0: flag = CollisionFlags.VertexA; break;
                        case 1: flag = CollisionFlags.VertexB; break;
                        default: flag = CollisionFlags.VertexC; break;
                    }
                    if (!t.Has(flag)) continue;

                    Vector3 direction = t[corner] - s.Position;
                    distance = Normalize(ref direction);
                    // Unlike the edge test, touching at exactly the radius counts here.
                    if (distance <= s.Radius)
                    {
                        Bounce(ref s.Velocity, direction);
                        s.Position += direction * (distance - s.Radius);
                        Dampen(s, SurfaceKeep(t.Surface), direction);
                        // For corners the contact normal is the triangle's face normal, not the
                        // push direction.
                        s.ContactNormal = t.Normal;
                        touching = hit = true;
                    }
                    else if (MathF.Abs(distance - s.Radius) < 0.005f && s.Touching)
                    {
                        touching = true;
                    }
                }
            }

            if (hit)
            {
                // After the loop, Surface holds the last triangle hit in list order.
                s.Surface = t.Surface;
                if (t.Role == CollisionRole.Trigger)
                    s.Trod.Add((t.Part, t.Target));
            }
        }
        return touching;
    }

    /// <summary>Whether the sphere, moved on by its velocity, sinks into this triangle's plane at
    /// a point inside the triangle. <paramref name="depth"/> is how far its lowest point ends up
    /// from the plane.</summary>
    static bool MovingPlane(Vector3 position, Vector3 velocity, float radius, in CollisionWorld.Triangle t, out float depth)
    {
        // This is the sphere's lowest point towards the plane.
        Vector3 now = position - t.Normal * radius;
        float height = Vector3.Dot(position - t.A, t.Normal);
        depth = Vector3.Dot(now + velocity - t.A, t.Normal);

        // A centre more than a radius behind the plane is out of reach. For example, with radius 1
        // a centre 1.5 behind is out of reach.
        if (height < 0f && -height > radius) return false;
        if (depth > 0f) return false;

        float distance = height - depth;
        // This is the fraction of the velocity at which the plane is crossed. A height of 2 and a
        // depth of -2 give 0.5. Equal values leave 0, so the test runs at the start position.
        if (distance != 0f) distance = height / distance;
        return Inside(position + velocity * distance, t);
    }

    /// <summary>How far along the travel the sphere meets this surface, 0..1, and where on it;
    /// false if it doesn't reach it this step.</summary>
    static bool SweepPlane(Vector3 from, Vector3 delta, float radius, in CollisionWorld.Triangle t, out Vector3 point)
        => SweepPlane(from, delta, radius, t, out point, out _);
    static bool SweepPlane(Vector3 from, Vector3 delta, float radius, in CollisionWorld.Triangle t, out Vector3 point, out float share)
    {
        Vector3 now = from - t.Normal * radius;
        float height = Vector3.Dot(now - t.A, t.Normal);
        float depth = Vector3.Dot(now + delta - t.A, t.Normal);
        point = default;
        share = 0f;
        // The travel must start on or in front of the plane and end on or behind it.
        if (height < 0f || depth > 0f) return false;

        // Depth is at most 0 here. A height of 3 and a depth of -1 give 3 / 4 = 0.75. When both
        // are 0, share stays 0 and the point is the start.
        share = depth < 0f ? height - depth : height + depth;
        if (share > 0f) share = MathF.Abs(height) / share;
        point = now + delta * share;
        return Inside(point, t);
    }
    /// <summary>Closest point of the segment a–b to the sphere travelling along its velocity.</summary>
    static bool Edge(CollisionSphere s, Vector3 a, Vector3 b, ref float distance, out Vector3 direction)
    {
        direction = default;

        // Weight the velocity going into this check against the radius.
        Vector3 velocity = s.Velocity;
        // A still sphere normalises to zero, which makes the discriminant 0, so it never meets an
        // edge.
        Normalize(ref velocity);
        velocity *= s.Radius;
        Vector3 origin = a - s.Position;
        Vector3 edge = b - a;
        float value = Vector3.Dot(velocity, edge);
        float dot = Vector3.Dot(velocity, velocity);
        float discriminant = Vector3.Dot(edge, edge) * dot - value * value;
        if (MathF.Abs(discriminant) < Epsilon) return false;

        float inverse = Vector3.Dot(origin, velocity);
        float offset = Vector3.Dot(origin, edge);
        // These are the closest-approach parameters of two lines: segment runs along the edge and
        // time runs along the radius-long travel. Both must lie in 0..1.
        float segment = (inverse * value - offset * dot) / discriminant;
        float time = (inverse + value * segment) / dot;
        if (segment < 0f || segment > 1f || time < 0f || time > 1f) return false;

        // The result is measured from the centre to that edge point, not from the travel line.
        direction = a + edge * segment - s.Position;
        distance = Normalize(ref direction);
        return distance < s.Radius;
    }

    /// <summary>
    /// Whether a point is inside a triangle: cross the offsets from the point to each edge's two
    /// corners and add those signs up; inside if all three agree.
    /// </summary>
    static bool Inside(Vector3 p, in CollisionWorld.Triangle t)
    {
        Vector3 normal = t.Normal;
        float ax = MathF.Abs(normal.X),
              ay = MathF.Abs(normal.Y),
              az = MathF.Abs(normal.Z);

        // Which axis to drop: the normal's largest one, so the test runs in the other two.
        int drop = (normal.Y > 0 ? ax <= normal.Y : ax <= -normal.Y) ? (az < ay ? 1 : 2) : (az < ax ? 0 : 2);

        int result = 0;
        for (int n = 0; n < 3; n++)
        {
            var (ux, uy) = Project(t[n] - p, drop);
            var (vx, vy) = Project(t[(n + 1) % 3] - p, drop);
            // A zero cross product counts as +1. A point exactly on an edge is therefore inside
            // only when the other two signs are positive.
            result += ux * vy - vx * uy < 0f ? -1 : 1;
        }
        // A total of 3 or -3 accepts either winding of the corners.
        return Math.Abs(result) == 3;
    }

    /// <summary>
    /// Drops one axis and returns the other two.
    /// </summary>
    static (float, float) Project(Vector3 v, int drop) => drop switch
    {
        0 => (v.Z, v.Y),
        1 => (v.X, v.Z),
        _ => (v.X, v.Y),
    };

    /// <summary>
    /// Reflect the velocity across the surface when it is heading into it. Normalised and scaled
    /// back so the sphere keeps its speed.
    /// </summary>
    static void Bounce(ref Vector3 velocity, Vector3 normal)
    {
        float speed = Normalize(ref velocity);
        float along = Vector3.Dot(velocity, normal);
        // Only motion into the surface is reflected. Moving away keeps its direction. For example,
        // (0,-2,0) on the normal (0,1,0) becomes (0,2,0).
        if (along <= 0f)
        {
            velocity = velocity - normal * (2 * along);
            Normalize(ref velocity);
        }
        velocity *= speed;
    }

    static void Dampen(CollisionSphere s, float keep, Vector3 normal)
    {
        // Take the velocity off along the normal unless already touching a surface within about
        // 20 degrees of this one.
        if (!s.Touching || MathF.Abs(Vector3.Dot(normal, s.ContactNormal)) < 0.9397f)
        {
            // Each axis is scaled by 1 - |n|. An up normal zeroes Y, and a normal of (0.6,0.8,0)
            // keeps 40% of X and 20% of Y.
            s.Velocity.X *= 1f - MathF.Abs(normal.X);
            s.Velocity.Y *= 1f - MathF.Abs(normal.Y);
            s.Velocity.Z *= 1f - MathF.Abs(normal.Z);
        }
        // Any surface other than 1 or 2 gives a keep of 0, which stops the sphere whatever its own
        // Keep.
        s.Velocity *= keep * s.Keep;
    }

    /// <summary>
    /// Shoves two spheres apart whose centres are closer than the sum of their (scaled) radii, in
    /// the horizontal plane. Returns false if nothing had to move.
    /// </summary>
    public static bool PushApart(CollisionSphere s, float scale, CollisionSphere other, float otherScale, out float distance, float slack = 0f)
    {
        Vector3 direction = other.Position - s.Position;
        // Heights are ignored, so spheres at different heights are still pushed.
        direction.Y = 0f;
        distance = Normalize(ref direction) - other.Radius * otherScale;
        // A positive slack makes the push start sooner. With radii and scales of 1 and centres 1.5
        // apart, s moves 0.5 away. Only s moves, and both paths report the full centre distance.
        if (distance > s.Radius * scale - slack)
        {
            distance += other.Radius * otherScale;
            return false;
        }

        Bounce(ref s.Velocity, direction);
        s.Position += direction * (distance - s.Radius * scale);
        Dampen(s, other.Keep, direction);
        distance += other.Radius * otherScale;
        return true;
    }

    /// <summary>Normalise in place and return the length it had.</summary>
    internal static float Normalize(ref Vector3 v)
    {
        // A zero vector stays zero but reports the length Epsilon, not 0.
        float length = MathF.Max(v.Length(), Epsilon);
        v /= length;
        return length;
    }
}
