using System.Numerics;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Particles;

/// <summary>
/// Everything one emitter is: what it spawns, where it stands and for how long.
/// </summary>
public sealed class Emitter(int slot)
{
    public int Slot { get; } = slot;

    public EmitterFlags Flags;
    public int Life;
    public int Delay;
    public int Interval;
    public int Counter;
    public int SpawnTicks;
    internal int SpawnClock;
    public RecordId? Texture;
    public float Floor;
    /// <summary>The emitter's per-frame callback, if it has one.</summary>
    public EmitterCallback? Update;
    /// <summary>The callback that spawns its particles, if it has one.</summary>
    public EmitterCallback? Spawn;
    /// <summary>The per-particle callback of every particle in its chain, if it has one.</summary>
    public ParticleCallback? Step;

    public Vector3 Position;
    public Vector3 TargetPosition;
    public Vector3 Direction;

    public CollisionSphere? Sphere;

    /// <summary>The record it was built from, when built from one.</summary>
    public ParticleEmitter? Record { get; internal set; }

    /// <summary>The anchor it is attached to, if any.</summary>
    public IParticleAnchor? Anchor { get; internal set; }

    /// <summary>The slot of its head particle.</summary>
    public short Head { get; internal set; }

    public bool InUse => Flags.HasFlag(EmitterFlags.InUse);
}
