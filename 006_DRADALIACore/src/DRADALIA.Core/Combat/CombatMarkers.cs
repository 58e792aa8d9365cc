using System.Numerics;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The battle destination markers: a ring of points around a combatant, each placed on the
/// ground below it (<see cref="Update"/>). The host draws the markers at <see cref="Points"/>.
/// </summary>
/// <remarks>
/// The ring lies <see cref="RingRadius"/> away from the combatant, in equal angular slices;
/// <see cref="CountFor"/> picks how many markers it has. A point whose ground is not found
/// takes the average height of its two neighbours.
/// </remarks>
public sealed class CombatMarkers
{
    /// <summary>The markers' map.</summary>
    public static readonly RecordId Scene = RecordId.Hex("scene", 1940);

    /// <summary>The most markers a ring can have.</summary>
    public const int Pool = 20;

    /// <summary>The radius cuts that pick a ring's count (<see cref="CountFor"/>).</summary>
    public const float Few = 3, Some = 7;

    /// <summary>The ground probe's radius.</summary>
    public const float Probe = 0.5f;

    /// <summary>The heights the ground sweep runs between.</summary>
    public const float Top = 100, Bottom = -100;

    /// <summary>Probes per point before the ground counts as missing.</summary>
    public const int Tries = 5;

    /// <summary>Markers placed by the last <see cref="Update"/>.</summary>
    public int Count { get; private set; }

    /// <summary>The ring's points from the last <see cref="Update"/>, in angle order.</summary>
    public ReadOnlySpan<Vector3> Points => _points.AsSpan(0, Count);
    private readonly Vector3[] _points = new Vector3[Pool];

    /// <summary>The ring radius from the last <see cref="Update"/>.</summary>
    public float RingRadius { get; private set; }

    /// <summary>The marker count for a ring radius — 6, 16 or 20.</summary>
    public static int CountFor(float radius)
        => radius <= Few ? 6 : radius <= Some ? 16 : Pool;

    /// <summary>
    /// Rebuilds the ring around <paramref name="combatant"/>.
    /// </summary>
    public void Update(Battle battle, Combatant combatant)
    {
        // The radius is refreshed before Radius is read below.
        combatant.UpdateRadius(battle);
        var body = combatant.Body;
        var radius = combatant.Radius + body.ScaledRadius;
        // A controlled combatant's ring is pushed out one more body radius.
        if (combatant.Controlled) radius += body.ScaledRadius;
        RingRadius = radius;

        Count = CountFor(radius);
        // TurnStart is a 2D point; its Y becomes the world Z.
        var at = battle.Origin + new Vector3(combatant.TurnStart.X, 0, combatant.TurnStart.Y);
        // Degrees to radians: 6 markers give 60°, about 1.047 rad.
        var step = 360f / Count * 0.017453f;
        var (cos, sin) = (MathF.Cos(step), MathF.Sin(step));
        // Count is at most Pool (20), so the stack buffer stays small.
        Span<bool> spawning = stackalloc bool[Count];
        // The ring starts on +Z and is rotated one step after each point.
        float dx = 0, dz = 1;
        for (var j = 0; j < Count; j++)
        {
            var sweep = new Vector3(at.X + dx * radius, 0, at.Z + dz * radius);
            if (Ground(battle.World, sweep, battle.Game?.Random.Cosmetic) is { } here)
            {
                _points[j] = here;
            }
            else
            {
                // The fallback height is the combatant's own height. The flag marks this point for
                // averaging once every point exists.
                _points[j] = sweep with { Y = body.Sphere.Position.Y };
                spawning[j] = true;
            }

            (dx, dz) = (cos * dx - sin * dz, sin * dx + cos * dz);
        }

        // This is a second pass, so both neighbours are already placed. Points are filled in index
        // order, so a flagged previous neighbour has already been averaged.
        for (var j = 0; j < Count; j++)
        {
            if (!spawning[j]) continue;
            // No ground found: take the average height of the two neighbours.
            var prev = _points[(j + Count - 1) % Count].Y;
            var next = _points[(j + 1) % Count].Y;
            _points[j].Y = prev + (next - prev) * 0.5f;
        }
    }

    /// <summary>
    /// Sweeps down from <see cref="Top"/> to <see cref="Bottom"/> and returns the ground point,
    /// or null when nothing is found. Later probes move the point randomly by a small amount;
    /// without a random source only one probe is made.
    /// </summary>
    public static Vector3? Ground(CollisionWorld world, Vector3 at, IRandom? random)
    {
        for (var tries = 0; ; tries++)
        {
            var probe = at;
            if (tries > 0 && random != null)
            {
                var angle = random.Float(MathF.PI * 2);
                var reach = random.Float(0.25f);
                // (sin+1)*0.5 lies in 0..1, so an offset is 0..reach, at most 0.25, and only
                // toward +X and +Z.
                probe.X += (MathF.Sin(angle) + 1) * 0.5f * reach;
                probe.Z += (MathF.Cos(angle) + 1) * 0.5f * reach;
            }

            if (SpherePhysics.Sweep(world, probe with { Y = Top }, probe with { Y = Bottom }, Probe,
                    true, out var contact, out var normal, null))
            {
                // The contact plus the normal times Probe is the probe sphere's centre, lifted
                // 0.01.
                return new Vector3(contact.X + normal.X * Probe,
                    contact.Y + 0.01f + normal.Y * Probe, contact.Z + normal.Z * Probe);
            }

            // There are at most Tries (5) probes with a random source, and exactly one without.
            if (tries >= Tries - 1 || random == null) return null;
        }
    }
}
