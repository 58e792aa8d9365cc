using System;
using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core.Chunks;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Core.Physics;

/// <summary>
/// Sphere sweeps against collision triangles: a cast of one ball against the world,
/// a push-out of an overlapping ball, and the contact targets around a ball.
///
/// A shared readonly struct and static methods, so a hot tick allocates nothing.
/// </summary>
public static class SphereCast
{
    /// <summary>Time resolution. Two hits whose shares lie within this of each other
    /// tie, and the caller's preference decides between them.</summary>
    private const float Tie = 0.0001f;

    /// <summary>One impact.</summary>
    /// <param name="Share">When it lands, as a share of the sweep: 0 at the start, 1 at
    /// the end. Also how much of the move is left for anything after it.</param>
    /// <param name="Normal">The contact normal: the face's normal for a face hit, else
    /// the direction from the touched edge or corner to the ball's centre.</param>
    /// <param name="Face">The hit triangle's own normal.</param>
    /// <param name="OnFace"><see langword="true"/> when the ball met the front of the
    /// triangle's face; <see langword="false"/> for an edge or corner hit.</param>
    public readonly record struct Hit(float Share, Vector3 Normal, Vector3 Face,
        int Surface, bool OnFace);

    /// <summary>
    /// The reach a ball has on the edges and corners of certain surfaces:
    /// <paramref name="Wall"/> decides from a surface and its normal's height whether
    /// the reach is scaled, and <paramref name="Share"/> is the scale on the radius.
    /// </summary>
    public sealed record SoftEdges(System.Func<int, float, bool> Wall, float Share)
    {
        /// <summary>The radius scaled by <see cref="Share"/> on a surface
        /// <see cref="Wall"/> accepts, else the radius itself.</summary>
        internal float Reach(in CollisionWorld.Triangle t, float radius)
            => Wall(t.Surface, t.Normal.Y) ? radius * Share : radius;
    }

    /// <summary>Two surfaces count as the same wall inside this distance, while the
    /// plain copy of a piece is searched out (see <see cref="PlainCopy"/>).</summary>
    private const float CopyNear = 0.05f;

    /// <summary>How far past the needed distance a pushed-out centre is moved, so the
    /// next pass finds it clear.</summary>
    private const float Clear = 0.002f;

    /// <summary>Slack on the push-out's termination: a centre within this of its reach
    /// counts as clear.</summary>
    private const float Overlap = 0.001f;

    /// <summary>The per-thread near-set scratch the queries fill: callers iterate the
    /// returned list before the next query, so one buffer per thread suffices and a hot
    /// tick's queries reuse it instead of allocating a list each.</summary>
    [System.ThreadStatic]
    private static List<CollisionWorld.Triangle>? _near;

    /// <summary>
    /// Sweeps a ball of <paramref name="radius"/> from <paramref name="from"/> along
    /// <paramref name="delta"/> against the blocking triangles around it. The earliest hit
    /// that <paramref name="only"/> accepts wins; hits within <see cref="Tie"/> of it are
    /// settled by <paramref name="preferred"/>. A hit on a non-plain surface that lies on
    /// a plain wall of another part reports the plain wall's surface.
    /// </summary>
    public static bool Cast(CollisionWorld world, Vector3 from, Vector3 delta, float radius,
        bool skipSeeThrough, Func<Hit, bool> preferred, out Hit hit,
        Func<Hit, bool>? only = null, SoftEdges? edges = null)
    {
        // When nothing is hit, hit stays default and the method returns false.
        hit = default;
        var found = false;
        // This covers the whole sweep plus the ball, measured around the start.
        var near = Near(world, from, delta.Length() + radius);
        foreach (var t in near)
        {
            if (!Blocks(t, skipSeeThrough)
                || !Cast(t, from, delta, radius, edges?.Reach(t, radius) ?? radius, out var candidate))
                continue;
            // Only surfaces other than 1 and 2 are checked. The point tested is the nearest
            // triangle point to the centre at the moment of the hit.
            if (t.Surface is not (1 or 2)
                && PlainCopy(t, Closest(from + delta * candidate.Share, t), near, skipSeeThrough) is { } surface)
                candidate = candidate with { Surface = surface };
            // && binds tighter than ||, so the last term reads: within Tie of the current hit,
            // where the current one isn't preferred and the candidate is.
            if ((only is null || only(candidate))
                && (!found || candidate.Share < hit.Share - Tie
                    || candidate.Share < hit.Share + Tie && !preferred(hit) && preferred(candidate)))
            {
                // A preferred hit can win while landing up to Tie later. Keeping the earlier share
                // stops the move from passing the first contact.
                hit = candidate with { Share = found ? MathF.Min(candidate.Share, hit.Share) : candidate.Share };
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// The surface of a plain blocking triangle of another part that faces the same way
    /// as <paramref name="t"/> and lies within <see cref="CopyNear"/> of
    /// <paramref name="point"/>, both off its plane and off the triangle itself; null when
    /// there is none.
    /// </summary>
    private static int? PlainCopy(in CollisionWorld.Triangle t, Vector3 point,
        List<CollisionWorld.Triangle> near, bool skipSeeThrough)
    {
        // The first match in near-list order wins. This list is the one Cast is iterating, and no
        // query runs in between, so the nested loop keeps its contents.
        foreach (var u in near)
            if (u.Surface is 1 or 2
                && u.Part != t.Part && Blocks(u, skipSeeThrough)
                && Vector3.Dot(u.Normal, t.Normal) > 0.98f
                && MathF.Abs(Vector3.Dot(point - u.A, u.Normal)) < CopyNear
                && Vector3.Distance(point, Closest(point, u)) < CopyNear)
                return u.Surface;
        return null;
    }

    /// <summary>
    /// Pushes a ball of <paramref name="radius"/> at <paramref name="centre"/> clear of the
    /// blocking triangles it overlaps, in up to three passes; stops after a pass that
    /// moves nothing. A centre in front of a triangle is moved away from the triangle's
    /// nearest point until it is the reach clear; where that point lies on an edge or
    /// corner, <paramref name="edges"/> may scale the reach. With
    /// <paramref name="recover"/>, a centre less than a radius behind a triangle, whose
    /// projection falls on it, is pushed back out through its front.
    /// Returns whether the centre moved.
    /// </summary>
    public static bool PushOut(CollisionWorld world, ref Vector3 centre, float radius,
        bool skipSeeThrough, SoftEdges? edges = null, bool recover = false)
    {
        var moved = false;
        // Pushing clear of one triangle can push the ball into another, hence the extra passes.
        // Three passes is the cap even if overlap remains.
        for (var n = 0; n < 3; n++)
        {
            var any = false;
            foreach (var t in Near(world, centre, radius))
            {
                if (!Blocks(t, skipSeeThrough)) continue;
                var d = Vector3.Dot(centre - t.A, t.Normal);
                if (d < 0f)
                {
                    // Only a centre fallen through with its projection still on the
                    // triangle is rescued.
                    if (!recover || d <= -radius
                        || !Inside(centre - t.Normal * d - t.A, Vector3.Zero,
                            t.B - t.A, t.C - t.A, t.Normal))
                        continue;
                    // This puts the centre Clear beyond a radius in front of the plane. With d =
                    // -0.3 and r = 0.5 the move is 0.802, leaving it 0.502 in front.
                    centre += t.Normal * (radius + Clear - d);
                    any = moved = true;
                    continue;
                }
                var foot = centre - t.Normal * d;
                var closestFoot = Closest(foot, t);
                // The scaled reach applies only where the nearest point is off the face's
                // interior: on an edge or a corner.
                var reach = edges is not null && Vector3.DistanceSquared(closestFoot, foot) > 1e-10f
                    ? edges.Reach(t, radius)
                    : radius;
                var away = centre - closestFoot;
                var l = away.Length();
                // The loop only changes centre, so Near is not queried again before the next pass.
                if (l >= reach - Overlap)
                    continue;
                // A centre lying on the triangle has no direction away from it, so it goes out
                // along the normal by the full radius. Otherwise it lands reach + Clear from the
                // nearest point: with l = 0.3 and reach = 0.5 the move is 0.202.
                centre += l < 1e-6f ? t.Normal * (radius + Clear) : away / l * (reach + Clear - l);
                any = moved = true;
            }
            if (!any)
                break;
        }
        return moved;
    }

    /// <summary>Adds the part and target of every contact triangle within
    /// <paramref name="radius"/> + <paramref name="margin"/> of the centre to
    /// <paramref name="into"/>, skipping those the centre lies more than a radius
    /// behind.</summary>
    public static void Touched(CollisionWorld world, Vector3 centre, float radius, float margin, HashSet<(ChunkKey Part, int Target)> into)
    {
        foreach (var t in Near(world, centre, radius + margin))
        {
            if (t.Role != CollisionRole.Trigger) continue;
            var seam = Vector3.Dot(centre - t.A, t.Normal);
            // Like PushOut, this ignores a triangle once the centre is more than a radius behind
            // its plane.
            if (seam < -radius) continue;
            // The distance check is inclusive: a contact exactly at radius + margin counts.
            if (Vector3.Distance(centre, Closest(centre, t)) <= radius + margin) into.Add((t.Part, t.Target));
        }
    }

    private static bool Blocks(in CollisionWorld.Triangle t, bool skipSeeThrough) =>
        !t.Has(CollisionFlags.Passable) && !(skipSeeThrough && t.Has(CollisionFlags.SeeThrough));

    private static List<CollisionWorld.Triangle> Near(CollisionWorld world, Vector3 at, float reach)
    {
        reach += 0.5f; // a box tight around the path would miss a triangle just beyond it
        // Every query returns this same list, so a caller's results last only until its next query
        // on this thread.
        var nearList = _near ??= [];
        world.Near(at.X - reach, at.Z - reach, at.X + reach, at.Z + reach, nearList);
        return nearList;
    }

    /// <summary>
    /// One sphere of radius <i>r</i> against one triangle, from <i>from</i> along <i>d</i>.
    /// The face is tested with the full radius; edges and corners with
    /// <paramref name="edge"/>. Returns false on no contact within the sweep.
    /// </summary>
    private static bool Cast(in CollisionWorld.Triangle t, Vector3 from, Vector3 d, float r,
        float edge, out Hit hit)
    {
        hit = default;
        var normal = t.Normal;
        var A = t.A - from;
        var B = t.B - from;
        var C = t.C - from;

        var dn = -Vector3.Dot(A, normal); // the centre's distance in front of the plane
        // A centre more than a radius behind the plane can't touch this triangle.
        if (dn < -r) return false;
        var nd = Vector3.Dot(d, normal); // the sweep's travel along the normal
        // The centre must travel dn − r toward the plane before it can touch. With dn = 3, r = 1
        // and nd = -1 it gets only 1 of the 2 it needs.
        if (dn - r > -nd)                 // out of reach of the whole sweep
            return false;

        // 2 lies past any share in the sweep and means no contact yet. Edge and Corner only ever
        // lower it.
        float t0 = 2f;
        Vector3 bestNormal = Vector3.Zero;
        var hasBest = false;

        // Face: only a ball in front of the plane moving toward it; the time is clamped
        // at 0 so a ball already touching hits at once. It counts when the contact point
        // lies inside the triangle.
        if (nd < 0f && dn >= 0f)
        {
            // With dn = 2, r = 0.5 and nd = -3, the contact comes at tn = 0.5.
            var tn = MathF.Max(0f, (dn - r) / -nd);
            if (tn <= 1f)
            {
                // This is the centre at tn moved one radius back along the normal. It is relative
                // to the start, like A, B and C.
                var fx = d * tn - normal * r;   // the contact point, relative to the start
                if (Inside(fx, A, B, C, normal))
                {
                    t0 = tn; bestNormal = normal; hasBest = true;
                }
            }
        }

        // Otherwise the earliest edge or corner contact.
        if (!hasBest)
        {
            // Each test only takes a time sooner than the best so far, so the order of these six
            // calls doesn't change the result.
            Edge(A, B, d, edge, ref t0, ref bestNormal);
            Edge(B, C, d, edge, ref t0, ref bestNormal);
            Edge(C, A, d, edge, ref t0, ref bestNormal);
            Corner(A, d, edge, ref t0, ref bestNormal);
            Corner(B, d, edge, ref t0, ref bestNormal);
            Corner(C, d, edge, ref t0, ref bestNormal);
        }

        if (t0 > 1f) return false;
        hit = new Hit(t0, bestNormal, normal, t.Surface, hasBest);
        return true;
    }

    /// <summary>The sweep against the segment from <i>p</i> to <i>q</i> at distance
    /// <i>r</i>: the earliest root of the quadratic sooner than <paramref name="best"/>,
    /// taken only when it falls within the segment and the ball is closing on it;
    /// <paramref name="normal"/> then points from the segment to the centre.</summary>
    private static void Edge(Vector3 p, Vector3 q, Vector3 d, float r, ref float best,
        ref Vector3 normal)
    {
        var s = q - p;
        var segLenSq = s.LengthSquared();
        var sd = Vector3.Dot(s, d);
        var ps = Vector3.Dot(s, p);
        // These solve |centre − line|²·|s|² = r²·|s|² for the centre d·e, without dividing by
        // |s|². All three coefficients are negated, which leaves the roots unchanged. qEtc falls
        // to about zero when d is parallel to the segment or zero, and then no root is sought.
        var qEtc = segLenSq * -d.LengthSquared() + sd * sd;
        var qMid = segLenSq * 2f * Vector3.Dot(d, p) - 2f * sd * ps;
        var qEnd = segLenSq * (r * r - p.LengthSquared()) + ps * ps;
        if (!Lowest(qEtc, qMid, qEnd, best, out var e)) return;

        // This is where the contact centre projects onto the segment, as a share of its length: 0
        // at p and 1 at q.
        var mu = (sd * e - ps) / segLenSq;
        if (mu is < 0f or > 1f) return; // the contact is past this segment's ends
        var contact = d * e;
        var off = contact - (p + s * mu);
        if (off.LengthSquared() < 1e-12f) return; // no usable direction
        if (Vector3.Dot(off, d) >= 0f) return; // moving away from the segment
        best = e;
        normal = Vector3.Normalize(off);
    }

    private static void Corner(Vector3 p, Vector3 d, float r, ref float best, ref Vector3 normal)
    {
        var etc = d.LengthSquared();
        var mid = -2f * Vector3.Dot(d, p);
        var end = p.LengthSquared() - r * r;
        if (!Lowest(etc, mid, end, best, out var e)) return;

        var off = d * e - p;
        if (off.LengthSquared() < 1e-12f) return;
        if (Vector3.Dot(off, d) >= 0f) return;
        best = e;
        normal = Vector3.Normalize(off);
    }

    private static bool Lowest(float qa, float qb, float qc, float below, out float root)
    {
        root = 0f;
        if (MathF.Abs(qa) < 1e-12f) return false;            // no quadratic to solve
        var det = qb * qb - 4f * qa * qc;
        if (det < 0f) return false;                          // never within reach
        var sqrt = MathF.Sqrt(det);
        var e0 = (-qb - sqrt) / (2f * qa);
        var e1 = (-qb + sqrt) / (2f * qa);
        // The larger root is when the ball leaves the reach. If it is still ahead, the smaller
        // root clamped at 0 is the entry time, and a ball already overlapping at the start gives
        // 0. If both roots lie behind, the negative smaller root is returned and rejected below.
        // For example, roots -0.2 and 0.4 give 0; roots 0.3 and 0.7 give 0.3.
        root = MathF.Max(e0, e1) >= 0f ? MathF.Max(0f, MathF.Min(e0, e1)) : MathF.Min(e0, e1);
        return root >= 0f && root < below && root <= 1f;     // within the sweep and sooner than the best
    }

    /// <summary>Same-side test across three edges: the point lies inside the triangle
    /// when all three cross products agree with the normal.</summary>
    private static bool Inside(Vector3 point, Vector3 a, Vector3 b, Vector3 c, Vector3 n) =>
        Vector3.Dot(Vector3.Cross(b - a, point - a), n) >= 0f
        && Vector3.Dot(Vector3.Cross(c - b, point - b), n) >= 0f
        && Vector3.Dot(Vector3.Cross(a - c, point - c), n) >= 0f;

    /// <summary>The point of the triangle nearest to <i>p</i>.</summary>
    internal static Vector3 Closest(Vector3 p, in CollisionWorld.Triangle t) => ClosestOnTriangle(p, t.A, t.B, t.C);

    /// <summary>
    /// Closest point on triangle (abc) to point p (Real-Time Collision Detection
    /// §5.1.5): picks the vertex, edge or interior region the point lies in.
    /// </summary>
    private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        var d1 = Vector3.Dot(ab, ap);
        var d2 = Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return a;                  // Va
        var bp = p - b;
        var d3 = Vector3.Dot(ab, bp);
        var d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;                  // Vb
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * Share(d1, d1 - d3); // Eab
        var cp = p - c;
        var d5 = Vector3.Dot(ab, cp);
        var d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;                  // Vc
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * Share(d2, d2 - d6); // Eac
        var va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (c - b) * Share(d4 - d3, d4 - d3 + (d5 - d6));              // Ebc
        var denom = va + vb + vc; // interior: barycentric weights over denom
        // A degenerate triangle gives a zero denominator, and then a is returned.
        return denom == 0f ? a : a + ab * (vb / denom) + ac * (vc / denom);
    }

    /// <summary>part/whole, zero when the whole is.</summary>
    private static float Share(float part, float whole) => whole == 0f ? 0f : part / whole;
}
