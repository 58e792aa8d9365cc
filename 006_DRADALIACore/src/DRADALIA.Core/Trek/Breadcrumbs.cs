using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Trek;

/// <summary>One remembered spot, with the camera's heading and eye.</summary>
public readonly record struct Breadcrumb(
    RecordId MapSet,
    int Row,
    int Column,
    Vector3 Local,
    Vector2 Heading,
    Vector3 Eye,
    bool Grounded = true);

/// <summary>Where Trek was: fifteen slots, one laid every <see cref="Ticks"/> frames when it lies far enough
/// from the nearest crumb on the same map.</summary>
public sealed class Breadcrumbs
{
    public const int Count = 15;
    public const int Ticks = 120;
    public const float Apart = 10f;

    /// <summary>The side of a chunk, used to place crumbs of different chunks in one space.</summary>
    public const float ChunkSpan = 100f;

    private readonly Breadcrumb[] _crumbs = new Breadcrumb[Count];
    private readonly bool[] _tried = new bool[Count];
    private int _next, _timer;

    /// <summary>The ring of slots as stored.</summary>
    public IReadOnlyList<Breadcrumb> All => _crumbs;

    /// <summary>Bumped whenever a crumb is laid or the ring is reset.</summary>
    public int Kept { get; private set; }

    public void Reset(Breadcrumb here)
    {
        Array.Fill(_crumbs, here);
        Array.Clear(_tried);
        _next = 0;
        _timer = 0;
        Kept++;
    }

    /// <summary>Called once per map frame.</summary>
    public void Tick(Breadcrumb here)
    {
        if (--_timer > 0) return;
        _timer = Ticks;

        // Measured against the nearest crumb on the same map.
        var last = Find(here, farthest: false);
        if (last is { } l && Vector3.Distance(l.Local, here.Local) < Apart) return;

        _crumbs[_next] = here;
        _tried[_next] = false;
        _next = (_next + 1) % Count;
        Kept++;
    }

    /// <summary>
    /// Walks back from the newest slot and returns the first untried crumb on solid ground on
    /// <paramref name="mapSet"/>. Every slot holding the same spot is marked tried. Null when none is left.
    /// </summary>
    public Breadcrumb? Rescue(RecordId mapSet)
    {
        for (var back = 1; back <= Count; back++)
        {
            var slot = (_next - back + Count) % Count;
            var crumb = _crumbs[slot];
            if (_tried[slot] || !crumb.Grounded || crumb.MapSet != mapSet) continue;
            for (var i = 0; i < Count; i++)
            {
                var near = _crumbs[i] with { Heading = default, Eye = default };
                var here = crumb with { Heading = default, Eye = default };
                if (near == here) _tried[i] = true;
            }
            return crumb;
        }
        return null;
    }

    /// <summary>The crumb on the same map nearest to, or farthest from, <paramref name="from"/>.</summary>
    public Breadcrumb? Find(Breadcrumb from, bool farthest)
    {
        Breadcrumb? best = null;
        var bestGap = farthest ? 0f : 100000f;
        foreach (var crumb in _crumbs)
        {
            if (crumb.MapSet != from.MapSet) continue;
            var apart = Vector3.Distance(Global(from), Global(crumb));
            if (farthest ? apart >= bestGap : apart <= bestGap) { bestGap = apart; best = crumb; }
        }
        return best;
    }

    private static Vector3 Global(Breadcrumb crumb)
        => crumb.Local + new Vector3(crumb.Row, 0, crumb.Column) * ChunkSpan;
}
