using System;
using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scenes;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Particles;

/// <summary>
/// The heads weather keeps on its pool, one for rain and one for snow.
///
/// A head is a `Pair`: the drizzle itself, and the splash emitter that goes with it.
/// </summary>
public sealed class WeatherParticles : IPrecipitationEmitters
{
    public bool FillsAir { get; set; } = true;
    public const float Spread = 20;
    public const float Ahead = 5;
    public const float Above = 7;
    public const float AboveLess = 2;
    public const int StartLife = 60;
    public const int KeptLife = 300;
    public const float DropScale = 0.25f;
    public const float NearestSpawn = 0.01f;
    public const float SplashSlope = 0.5f;
    public const double Fade = 0.75;
    public const float NowhereY = -1000;
    public const float FarSquared = 100_000;
    public const float LandingReach = 5;
    public const float SplashLift = 0.05f;
    public const float SplashGrowth = 3;
    public const int SplashLife = 120;
    public const float SplashShrink = -1f / 120;

    public const float AmbientShare = 0.5f;

    /// <summary>
    /// How far above and below the spawn point the ambient splash pass casts for the ground.
    /// </summary>
    public const float AmbientReach = 50;

    /// <summary>
    /// The cap on the splash share of the density.
    /// </summary>
    public const float SplashCap = 1.5f;

    /// <summary>The pool size at a density of one.</summary>
    public const int OriginalPool = 384;

    public const int MaxDensity = 8;

    /// <summary>OriginalPool × MaxDensity.</summary>
    public const int PoolCapacity = OriginalPool * MaxDensity;

    private readonly ParticleHead _head;
    private readonly IRandom _random;
    private readonly WeatherRecord _rules;
    private readonly Func<Vector3> _aim;
    private readonly Func<Vector2> _look;
    private readonly Func<VisibleWorld> _world;
    private readonly Func<ChunkKey?> _part;
    private readonly List<Pair> _pairs = [];
    private float _density = 1;

    /// <param name="world">
    /// What the drizzle can see: a landing is wherever its ray stopped. Asked when a drop is made,
    /// not when this is built.
    /// </param>
    public WeatherParticles(ParticleHead head, WeatherRecord rules, IRandom random,
        Func<Vector3> aim, Func<Vector2> look, Func<VisibleWorld> world,
        Func<ChunkKey?>? part = null)
    {
        _head = head;
        _rules = rules;
        _random = random;
        _aim = aim;
        _look = look;
        _world = world;
        // Without a part the raycasts get null.
        _part = part ?? (() => null);
    }

    /// <summary>
    /// How many of the original scene's drizzles the pool should hold — and so the density the
    /// drizzle should be filled at. Setting it resizes the pool.
    /// </summary>
    public float Density
    {
        get => _density;
        set
        {
            // Negative values clamp to zero; the pool never shrinks below OriginalPool, so a
            // density of 0.5 still keeps 384 while a density of 3 asks for 1152.
            _density = Math.Max(value, 0);
            _head.MaxParticles = (int)(OriginalPool * Math.Max(_density, 1));
        }
    }

    /// <summary>Drops made so far.</summary>
    public long DropsMade { get; private set; }

    /// <summary>Drops that struck a surface and became splashes.</summary>
    public long DropSplashes { get; private set; }

    /// <summary>Splashes the drizzle's ambient pass made.</summary>
    public long OwnSplashes { get; private set; }

    /// <summary>
    /// The splashes' share of the density: one up to the cap, the cap's share of the density above it.
    /// </summary>
    public float SplashShare => _density > SplashCap ? SplashCap / _density : 1;

    public Emitter? Drops => Current?.Drops;
    public Emitter? Splashes => Current?.Splashes;

    /// <summary>
    /// The head standing in for the air right now, or none when the air is clear.
    /// </summary>
    private Pair? Current { get; set; }

    /// <summary>The head the falling kind wants to fill — making it if need be. False when the pool has no room for another head.</summary>
    public bool Make(Precipitation falling)
    {
        var look = Look(_rules, falling);

        if (look is null)
        {
            Current = null;
            // Clear air is not a failure: there is no head to make.
            return true;
        }

        Current = Make(look);
        return Current is not null;
    }

    /// <summary>
    /// Points the drizzle: ahead of where the player looks, lower the heavier it falls, with the
    /// wind bending the fall.
    /// </summary>
    public void Steer(Precipitation falling, float intensity, Vector3 wind)
    {
        var p = Current;
        if (p is null || !p.Ours()) return;

        var look = _look();

        p.Spread = Spread;
        // The height is Above + AboveLess - intensity: 8 at intensity 1, 5 at intensity 4.
        p.Offset = new Vector3(look.X * Ahead, Above - (intensity - AboveLess), look.Y * Ahead);

        var r = p.Look;
        ref var drops = ref _head[p.Drops.Head];
        drops.Vector = new Vector4(wind.X,
            (float)(wind.Y - (intensity * r.FallPerIntensity + r.Fall)), wind.Z, drops.Vector.W);

        var interval = (short)(r.Interval + intensity * r.IntervalPerIntensity);
        p.Drops.Interval = interval;

        p.Life = (short)(r.Life + intensity * r.LifePerIntensity);

        if (r.Splashes && p.Splashes is { } splashes)
            splashes.Interval = (short)(interval - r.SplashesSooner);
    }

    /// <summary>
    /// Runs the head out over the drops' life, two ticks at a time, so the air is full at once.
    /// </summary>
    public void FillAir()
    {
        if (!FillsAir || Current is not { } p || !p.Ours()) return;

        var splashes = p.OwnsSplashes() ? p.Splashes : null;
        // A Life of 60 runs 30 frames of two ticks. Only this pair's emitters step, and Keep
        // resets their life each time so they don't run out while filling.
        for (var done = 0; done < p.Life; done += 2)
        {
            Keep();
            _head.Frame(2, e => e == p.Drops || e == splashes);
        }
        Keep();
    }

    /// <summary>Keeps the current head's emitters alive.</summary>
    public void Keep()
    {
        if (Current is not { } p || !p.Ours()) return;

        // Emitters are topped back up to 300 each call, so they last only as long as Keep is
        // called.
        p.Drops.Life = KeptLife;
        if (p.Splashes is { } splashes)
            splashes.Life = KeptLife;
    }

    /// <summary>Lets the drizzle go: the head stays out.</summary>
    public void Forget() => Current = null;

    /// <summary>This head goes back to the pool, bringing its splashes with it.</summary>
    public void Free()
    {
        if (Current is not { } p) return;

        // OwnsSplashes also requires Ours(), so it is asked while the drops are still held.
        if (p.OwnsSplashes()) _head.Free(p.Splashes, wait: false);
        if (p.Ours()) _head.Free(p.Drops, wait: false);

        Current = null;
    }

    /// <summary>Frees every head.</summary>
    public void Clear()
    {
        foreach (var p in _pairs)
        {
            if (p.OwnsSplashes()) _head.Free(p.Splashes, wait: false);
            if (p.Ours()) _head.Free(p.Drops, wait: false);
        }
        _pairs.Clear();
        Current = null;
    }

    private static PrecipitationLook? Look(WeatherRecord rules, Precipitation falling) => falling switch
    {
        Precipitation.Rain => rules.Rain,
        Precipitation.Snow => rules.Snow,
        _ => null,
    };

    /// <summary>
    /// Makes the drizzle's head: the splash emitter and the drop emitter. Null when the pool has
    /// no room for either.
    /// </summary>
    private Pair Make(PrecipitationLook look)
    {
        // Pairs whose drop emitter the pool has handed to another user are dropped here, so _pairs
        // and Clear only reach heads still running this drizzle's callback.
        _pairs.RemoveAll(p => !p.Ours());
        var pair = new Pair(this, look);

        var splashes = _head.AllocEmitter(StartLife, look.Splash, 0, null,
            look.Splashes ? pair.SpawnSplashes : null, null);
        // Returning null leaves Current null, and Make(falling) then reports false.
        if (splashes is null) return null!;

        splashes.SpawnTicks = 3;

        ref var splash = ref _head[splashes.Head];
        // Every splash shrinks by 1/120 of a unit of scale per tick, set once on the head.
        splash.Vector = new Vector4(SplashShrink, SplashShrink, SplashShrink, 0);
        splash.Flags |= ParticleFlags.AddScale;

        var emitter = _head.AllocEmitter(StartLife, look.Drop, 0, null,
            pair.SpawnDrops, pair.Land);
        if (emitter is null)
        {
            // The splash emitter goes back at once, so a failed make never leaves half a head on
            // the pool.
            _head.Free(splashes, wait: false);
            return null!;
        }

        emitter.SpawnTicks = 3;
        ref var particle = ref _head[emitter.Head];
        particle.Flags |= ParticleFlags.AddPosition;

        pair.Drops = emitter;
        pair.Splashes = splashes;
        _pairs.Add(pair);
        return pair;
    }

    /// <summary>
    /// One of the drizzle's heads: the drops, the splash pass that goes with them, and the
    /// ground each drop answers for.
    /// </summary>
    private sealed class Pair
    {
        public PrecipitationLook Look { get; }
        public Emitter Drops = null!;
        public Emitter Splashes = null!;
        public Vector3 Offset = new(0, 7, 0);
        public float Spread = 20;
        public short Life;
        public Vector4 Color;
        public readonly EmitterCallback SpawnDrops;
        public readonly EmitterCallback SpawnSplashes;
        public readonly ParticleCallback Land;
        private readonly WeatherParticles _owner;
        private float _dropCarry;
        private float _splashCarry;

        /// <summary>The landings' share, carried on its own like the splashes'.</summary>
        private float _landCarry;

        public Pair(WeatherParticles owner, PrecipitationLook look)
        {
            _owner = owner;
            Look = look;
            Color = new Vector4(look.Color.R, look.Color.G, look.Color.B, look.Color.A);
            SpawnDrops = (_, _) => Spawn(ref _dropCarry, _owner._density, SpawnDrop);
            SpawnSplashes = (_, _) => Spawn(ref _splashCarry,
                Math.Min(_owner._density, WeatherParticles.SplashCap), SpawnSplash);
            Land = DropStep;
        }

        /// <summary>Whether the drops' emitter is still in use and still spawns with this pair's callback.</summary>
        public bool Ours() => Drops is { InUse: true } && Drops.Spawn == SpawnDrops;

        /// <summary>
        /// Whether the splash emitter is still alive and left as the drizzle made it.
        /// </summary>
        public bool OwnsSplashes() => Splashes is { InUse: true } s && s.Step is null
            && (s.Spawn is null || s.Spawn == SpawnSplashes) && Ours();

        private ParticleHead Head => _owner._head;

        /// <summary>One spawn's whole: whole drops, the remainder carried for the next.</summary>
        private static void Spawn(ref float carry, float density, Action one)
        {
            // The fraction carries over between spawns. A density of 2.5 gives 2, 3, 2, 3 drops in
            // turn, and a density of 0 never spawns.
            carry += density;
            for (; carry >= 1; carry -= 1) one();
        }

        private void SpawnDrop()
        {
            var head = Head;
            var id = head.AllocParticle(Drops, Life);
            ref var p = ref head[id];

            p.Scale = new Vector2(DropScale);

            var r = _owner._random.Between(WeatherParticles.NearestSpawn, WeatherParticles.Spread);
            var d = ParticleHead.Direction2(_owner._random, r);

            var inView = _owner._aim();

            p.Position = new Vector3(
                inView.X + Offset.X + d.X,
                inView.Y + Offset.Y,
                inView.Z + Offset.Z + d.Y);

            // The ray ends where the drop would be at the end of its life.
            var vector = head[Drops.Head].Vector;
            // The ray ends where the drop would be at the end of its life.
            var reach = p.Position + new Vector3(vector.X, vector.Y, vector.Z) * Life;

            // The ground the drop would meet, or none: falling until worn off.
            p.Data = _owner._world() is { } world
                && world.Raycast(p.Position, reach, out var landing, out _, out _, _owner._part())
                    ? new Vector4(landing, WeatherParticles.FarSquared)
                    : new Vector4(0, WeatherParticles.NowhereY, 0, WeatherParticles.FarSquared);

            p.Color = Color;
            p.Flags |= ParticleFlags.AddColor;
            // With AddColor, each tick takes Fade / Life of the colour away, so by the end of its
            // life a drop keeps a quarter of its colour. A Life of 60 gives -0.0125 times the
            // colour per tick.
            p.Vector = p.Color * (float)(-Fade / Life);

            _owner.DropsMade++;
        }

        /// <summary>
        /// One drop in its flight: while it comes nearer its landing it keeps falling; once it
        /// stops coming nearer it looks for the surface and lands.
        /// </summary>
        private void DropStep(ParticleHead head, Emitter emitter, ref Particle p)
        {
            var toLanding = p.Position - new Vector3(p.Data.X, p.Data.Y, p.Data.Z);
            var squared = toLanding.LengthSquared();

            // Data.W starts at FarSquared, so the drop keeps falling only while each step brings
            // it closer than the closest step so far. A NowhereY landing is already farther than
            // that for any drop above y = -684, so such drops go straight to the surface check
            // each step.
            if (squared < p.Data.W) { p.Data.W = squared; return; }

            var fall = head[emitter.Head].Vector;
            // A zero fall vector falls back to straight down, so the landing ray always has a
            // direction.
            var falling = SafeNormalize.Of(new Vector3(fall.X, fall.Y, fall.Z), -Vector3.UnitY);

            // The ray that finds the surface from the drop's own position, along the fall.
            if (_owner._world() is not { } world
                || !world.Raycast(p.Position - falling * LandingReach, p.Position + falling * LandingReach,
                    out var ground, out var under, out var inWater, _owner._part()) || Splashes is not { } splashes)
                return;

            // No splash on water or on a slope too steep.
            if (inWater || under.Y < WeatherParticles.SplashSlope)
            {
                head.FreeParticle(p.Id);
                return;
            }

            // The splashes' share: below the cap every drop splashes, above it each carries its
            // share of a splash.
            _landCarry += _owner.SplashShare;
            if (_landCarry < 1)
            {
                head.FreeParticle(p.Id);
                return;
            }
            _landCarry--;

            // When the move fails the particle stays a drop and is not counted as a splash.
            if (!head.MoveParticle(p.Id, splashes)) return;

            MakeSplash(ref p, ground, under);
            _owner.DropSplashes++;
        }

        private void SpawnSplash()
        {
            var head = Head;

            // Ambient splashes spawn within half the drop spread, 10 units around the spawn point.
            var r = _owner._random.Between(WeatherParticles.NearestSpawn, WeatherParticles.Spread * 0.5f);
            var d = ParticleHead.Direction2(_owner._random, r);

            var inView = _owner._aim();
            var x = inView.X + Offset.X + d.X;
            var y = inView.Y + Offset.Y;
            var z = inView.Z + Offset.Z + d.Y;

            // Asked for its ground each spawn and dropped when there is none.
            if (_owner._world() is not { } world
                || !world.Raycast(new Vector3(x, y + WeatherParticles.AmbientReach, z),
                    new Vector3(x, y - WeatherParticles.AmbientReach, z),
                    out var ground, out var under, out var inWater, _owner._part()) || inWater || under.Y < WeatherParticles.SplashSlope)
                return;

            var id = head.AllocParticle(Splashes, WeatherParticles.SplashLife);
            ref var p = ref head[id];

            p.Scale = new Vector2(DropScale);
            p.Color = Color;
            p.Flags |= ParticleFlags.AddColor;
            p.Vector = p.Color * (float)(-Fade / Life);
            MakeSplash(ref p, ground, under);

            _owner.OwnSplashes++;
        }

        /// <summary>
        /// A splash seated on the surface it was made: flat against it, lifted off it along the
        /// normal, then grown.
        /// </summary>
        private static void MakeSplash(ref Particle p, Vector3 point, Vector3 normal)
        {
            p.Flags |= ParticleFlags.OwnOrientation;
            // The normal is nudged 1e-6 in X, so a level-ground normal is never exactly (0, 1, 0)
            // when handed to Billboard.Align.
            p.Orientation = Quaternion.CreateFromRotationMatrix(
                Billboard.Align(0f, normal with { X = normal.X + 1e-6f }));
            p.Position = point + normal * WeatherParticles.SplashLift;
            p.Scale *= WeatherParticles.SplashGrowth;
            // At -1/120 per tick, the colour reaches zero after SplashLife's 120 ticks.
            p.Vector = p.Color * WeatherParticles.SplashShrink;
            p.Life = WeatherParticles.SplashLife;
        }
    }
}
