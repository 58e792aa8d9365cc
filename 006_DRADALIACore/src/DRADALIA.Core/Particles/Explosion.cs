using System.Numerics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Lights;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Particles;

/// <summary>
/// An explosion: the fire where it lands, with flames that rise on their own and a light
/// that follows them, the burning slugs it throws out and the dust it scatters.
/// </summary>
public static class Explosion
{
    /// <summary>How long the fire burns.</summary>
    public const int FireTicks = 600;

    /// <summary>How long a slug burns.</summary>
    public const int ThrownTicks = 60;

    /// <summary>How many slugs the explosion throws.</summary>
    public const int Thrown = 3;

    /// <summary>How much the fire's flames grow over their life.</summary>
    public const float FireGrowth = 1f;

    /// <summary>How much a slug's flames grow.</summary>
    public const float ThrownGrowth = 0.35f;

    /// <summary>The life of each flame.</summary>
    public const int FlameTicks = 120;

    /// <summary>The flames each fire spawns a tick.</summary>
    public const int FlamesAFrame = 2;

    /// <summary>The scale a fresh flame starts at.</summary>
    public const float FlameScale = 0.1f;

    /// <summary>How far off the fire a fresh flame starts.</summary>
    public const float FlameSpread = 0.05f;

    /// <summary>How far a flame rises at most over its life.</summary>
    public const float FlameRise = 0.4f;

    /// <summary>How fast a flame drifts sideways at most.</summary>
    public const float FlameDrift = 0.0025f;

    /// <summary>How fast the fire's flames lift.</summary>
    public const float FlameLift = 0.00006f;

    /// <summary>The radius of a slug's collision sphere.</summary>
    public const float ThrownRadius = 0.25f;

    /// <summary>How fast the thrown slugs fall.</summary>
    public const float ThrownGravity = 0.006f;

    /// <summary>How fast a slug is thrown outward.</summary>
    public const float ThrownOut = 0.036f;

    /// <summary>How fast a slug is thrown upward.</summary>
    public const float ThrownUp = 0.12f;

    /// <summary>The dust it throws.</summary>
    public const int BurstCount = 75;

    /// <summary>How long the dust lasts.</summary>
    public const int BurstTicks = 420;

    /// <summary>How large a fresh bit of dust is.</summary>
    public const float BurstScale = 0.25f;

    /// <summary>The slowest a fresh bit of dust is.</summary>
    public const float BurstSlowest = 0.04f;

    /// <summary>The fastest a fresh bit of dust is.</summary>
    public const float BurstFastest = 0.06f;

    /// <summary>What the dust falls at.</summary>
    public const float BurstGravity = 0.00085714285f;

    /// <summary>The flame color (255, 255, 0).</summary>
    public static readonly Vector4 FlameColor = new(1, 1, 0, 1);

    /// <summary>What the flames' color fades down to over a life.</summary>
    public static readonly Vector4 FlameFade = new(0.5f, 0, 0, 0);

    /// <summary>The most warmth a flame gains over its life.</summary>
    public static readonly Vector4 FlameWarmth = new(0.2f, 0.1f, 0, 0);

    /// <summary>Starts an explosion at <paramref name="at"/>.</summary>
    public static void Start(Vector3 at, DynamicLights lights, ParticleHead? particles, RecordId? texture)
    {
        if (particles is null)
        {
            // Without particles only the light is shown.
            lights.Explosion(at);
            return;
        }

        Fire(particles, lights, at, FireGrowth, FireTicks, false, texture);
        for (var i = 0; i < Thrown; i++)
            Fire(particles, lights, at, ThrownGrowth, ThrownTicks, true, texture);
        Burst(particles, lights, at, texture);
    }

    /// <summary>A fire: the one that burns where it landed, or one of the slugs thrown out.</summary>
    public static Emitter? Fire(ParticleHead head, DynamicLights lights, Vector3 at, float growth, int ticks,
        bool thrown, RecordId? texture)
    {
        var flames = new Flames();
        var e = head.AllocEmitter(ticks, texture, -2, null, flames.Spawn);
        if (e is null) return null;
        e.Position = at;
        head[e.Head].Flags |= ParticleFlags.AddVelocity;
        head[e.Head].Vector = new Vector4(0, FlameLift, 0, 1);
        var grow = head.AllocModifier(e, ticks);
        head[grow].Flags |= ParticleFlags.AddScale;
        var stretch = growth / FlameTicks;
        head[grow].Vector = new Vector4(stretch, stretch, stretch, 0);
        var fade = head.AllocModifier(e, ticks);
        head[fade].Flags |= ParticleFlags.AddColor;
        head[fade].Vector = -(FlameColor - FlameFade) / FlameTicks;

        if (thrown)
        {
            e.Flags |= EmitterFlags.Moves;
            var outward = ParticleHead.Direction2(head.Random, ThrownOut);
            e.Sphere = new CollisionSphere
            {
                Radius = ThrownRadius,
                Gravity = new Vector3(0, -ThrownGravity, 0),
                Position = at,
                Velocity = new Vector3(outward.X, ThrownUp, outward.Y),
            };
        }

        flames.Light = lights.FireLight(at, ticks);
        flames.Lights = lights;
        return e;
    }

    /// <summary>The dust an explosion throws: <see cref="BurstCount"/> bits, where it lands.</summary>
    public static Emitter? Burst(ParticleHead head, DynamicLights lights, Vector3 at, RecordId? texture)
    {
        var e = head.AllocEmitter(BurstTicks, texture, 0);
        if (e is null) return null;
        e.Position = at;
        e.Floor = at.Y;
        e.Flags |= EmitterFlags.Bounces;
        // Falls and darkens to black over its life.
        head[e.Head].Flags |= ParticleFlags.AddVelocity;
        head[e.Head].Vector = new Vector4(0, -BurstGravity, 0, 1);
        var burn = head.AllocModifier(e, BurstTicks);
        head[burn].Flags |= ParticleFlags.AddColor;
        head[burn].Vector = -BurstColor / (BurstTicks - 1);
        for (var i = 0; i < BurstCount; i++)
        {
            var bit = head.AllocParticle(e, BurstTicks);
            ref var p = ref head[bit];
            p.Scale = new Vector2(BurstScale, BurstScale);
            p.Position = at;
            p.Color = BurstColor;
            var speed = head.FloatRange(BurstSlowest, BurstFastest);
            var direction = head.Direction(speed);
            p.Velocity = direction;
        }

        lights.BurstLight(at);
        return e;
    }

    /// <summary>The color of the dust.</summary>
    public static readonly Vector4 BurstColor = new(0.35f, 0.3f, 0.25f, 1);

    /// <summary>
    /// The flames of one fire, and the light that follows them.
    /// </summary>
    private sealed class Flames
    {
        public PointLight? Light;
        public DynamicLights Lights = null!;

        /// <summary>Spawns one flame at the fire and moves the fire's light along with it.</summary>
        public void Spawn(ParticleHead head, Emitter e)
        {
            var slot = head.AllocParticle(e, FlameTicks);
            ref var p = ref head[slot];
            p.Scale = new Vector2(FlameScale, FlameScale);
            // A slug's fire is wherever its collision sphere is now.
            var origin = e.Flags.HasFlag(EmitterFlags.Moves) && e.Sphere is { } sphere
                ? sphere.Position
                : e.Position;
            if (Light is not null)
            {
                if (Lights.IsLit(Light)) Light.Position = origin;
                else Light = null;
            }

            var rng = head.Random;
            var spread = ParticleHead.Direction2(rng, rng.Float(FlameSpread));
            p.Position = origin + new Vector3(spread.X, 0, spread.Y);
            var drift = ParticleHead.Direction2(rng, rng.Float(FlameDrift));
            var rise = rng.Float(FlameRise / FlameTicks);
            p.Velocity = new Vector3(drift.X, rise, drift.Y);
            p.Color = FlameColor;
            p.Vector = new Vector4(
                rng.Float(FlameWarmth.X / FlameTicks),
                rng.Float(FlameWarmth.Y / FlameTicks),
                rng.Float(FlameWarmth.Z / FlameTicks),
                rng.Float(FlameWarmth.W / FlameTicks));
            // The flame adds its own warmth to its color each tick.
            p.Target = p.Id;
            p.Flags |= ParticleFlags.AddColor;
        }
    }
}
