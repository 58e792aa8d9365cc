/*
 * Runs a fixed pool of particles grouped under up to sixteen emitters, advancing them in ticks and
 * collecting the visible ones as sprites for the current frame. Each emitter owns a head particle
 * in the shared array, and its other particles form a doubly linked list through Next and Previous
 * that starts at that head. Some list entries are invisible modifiers whose Vector is added each
 * step to velocity, color, scale or another particle's Vector. Step feeds Frame, which runs each
 * emitter's update and spawn callbacks and then lets StepList move, modify, draw and free the
 * list. Start builds an emitter and its modifiers from an emitter record, and Sprites only holds
 * the output of the latest Frame call.
 */
using System.Numerics;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Particles;

/// <summary>
/// A pool of particles and up to 16 emitters, producing this frame's billboard sprites.
/// The pool is a free-list stack over a Particle array -- recently-freed slots are handed out first.
/// </summary>
public sealed class ParticleHead
{
    /// <summary>
    /// Slot Capacity is the Sentinel: failed allocations return it, and it is not handed out from
    /// the free stack because MaxParticles is at most Capacity.
    /// </summary>
    private readonly Particle[] _particles;        // indexed by slot, so the identity stays put.
    /// <summary>
    /// Stack of slot ids: allocation reads the id at position _usedParticles and increments it, and
    /// freeing decrements it and writes the id back there, so _usedParticles is both the in-use
    /// count and the stack top.
    /// </summary>
    private readonly short[] _freeParticles;
    private int _usedParticles;
    private int _usedEmitters;

    public const int DefaultMaxParticles = 384;
    public const int MaxEmitters = 16;
    /// <summary>
    /// sqrt(0.5).
    /// </summary>
    public const float SquareSide = 0.70710003f;
    /// <summary>
    /// Converts record units to per-tick movement: spawn velocities and acceleration vectors are
    /// multiplied by it, but the target-seeking velocity term is not.
    /// </summary>
    public const float Units = 0.006f;
    /// <summary>
    /// Fraction of velocity kept after a particle crosses the floor; the vertical component is also
    /// reversed.
    /// </summary>
    private const double Bounce = 0.6;

    /// <summary>
    /// Brightness below 1 darkens all four channels, alpha included, and values above 1 have no
    /// effect. Each channel then goes from the 0..1 range to a byte through acu.
    /// </summary>
    internal DRADALIA.Plugins.Records.Rgba Bytes(Vector4 c)
    {
        if (Brightness < 1)
            c *= Brightness;
        return new DRADALIA.Plugins.Records.Rgba((byte)acu(c.X), (byte)acu(c.Y), (byte)acu(c.Z), (byte)acu(c.W));
    }
    /// <summary>
    /// Maps a 0..1 channel onto the 0..255 scale and leaves the conversion to byte to
    /// ColorBytes.Single.
    /// </summary>
    internal static byte acu(float x) => ColorBytes.Single(x * 255f);

    public float Brightness { get; set; } = 1.0f;

    /// <summary>
    /// capacity can only raise the pool above maxParticles, and MaxParticles can later be raised up
    /// to Capacity without reallocating.
    /// </summary>
    public ParticleHead(IRandom? random = null, int maxParticles = DefaultMaxParticles, int capacity = 0)
    {
        Random = random ?? new Lcg(64_730_829u);
        Capacity = Math.Max(capacity, maxParticles);
        // Ids are shorts and the arrays hold Capacity + 1 slots, the last one being the Sentinel.
        if (Capacity >= short.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(capacity), "A particle's id is a short.");
        _maxParticles = maxParticles;
        _particles = new Particle[Capacity + 1];
        _freeParticles = new short[Capacity + 1];
        // Every slot starts free and each particle's Id equals its index, which FreeParticle
        // relies on when it pushes Id back.
        for (int i = 0; i <= Capacity; i++)
        {
            _freeParticles[i] = (short)i;
            _particles[i] = new Particle((short)i);
        }
        for (int i = 0; i < MaxEmitters; i++)
        {
            _freeEmitters[i] = (short)i;
            _emitters[i] = new Emitter(i);
        }
    }

    public IRandom Random { get; }

    private int _maxParticles;
    /// <summary>
    /// Lowering it below ParticlesInUse frees nothing; AllocSlot just returns the Sentinel until
    /// enough particles have been freed.
    /// </summary>
    public int MaxParticles { get => _maxParticles; set => _maxParticles = Math.Clamp(value, 0, Capacity); }

    public int Capacity { get; }
    public short Sentinel => (short)Capacity;
    public CollisionWorld? World { get; set; }

    public int ParticlesInUse => _usedParticles;
    public int EmittersInUse => _usedEmitters;
    public IReadOnlyList<Emitter> Emitters => _emitters;

    public int TicksSinceFrame => _gate.Ticks;

    public IReadOnlyList<ParticleSprite> Sprites => _sprites;

    /// <summary>
    /// Returns a reference into the pool, so changes land on the stored particle.
    /// </summary>
    public ref Particle this[int id] => ref _particles[id];

    private readonly Emitter[] _emitters = new Emitter[MaxEmitters];
    private readonly short[] _freeEmitters = new short[MaxEmitters];
    private readonly List<ParticleSprite> _sprites = [];
    private readonly FrameGate _gate = new(ticksPerFrame: 2);

    /// <summary>
    /// Only ticks for which the gate reports a frame run the simulation, and that frame then
    /// advances 2 ticks at once.
    /// </summary>
    public void Step()
    {
        if (!_gate.Tick())
            return;
        Frame(2);
    }

    public Emitter? AllocEmitter(int life, RecordId? texture, int interval,
        EmitterCallback? update = null, EmitterCallback? spawn = null, ParticleCallback? step = null)
    {
        // The emitter count is checked first, and the head slot is allocated before an emitter is
        // popped, so a failed head allocation leaves the emitter stack untouched.
        if (_usedEmitters >= MaxEmitters)
            return null;
        short head = AllocSlot(life);
        if (head == Sentinel)
            return null;
        // Pops the free emitter stack; every field is reset below because emitter objects are
        // reused.
        Emitter e = _emitters[_freeEmitters[_usedEmitters++]];
        e.Flags = EmitterFlags.Default;
        e.Life = life;
        e.Counter = e.SpawnClock = e.SpawnTicks = e.Delay = 0;
        e.Interval = interval;
        e.Texture = texture;
        e.Update = update;
        e.Spawn = spawn;
        e.Step = step;
        e.Floor = 0;
        e.Head = head;
        e.Record = null;
        e.Anchor = null;
        e.Position = e.Direction = e.TargetPosition = System.Numerics.Vector3.Zero;
        e.Sphere = null;
        // The head gets no Visible or FreeAtDeath, so it is not drawn and stays in its slot at
        // life 0 until the emitter is freed. Chain with Modifier lets its Vector reach the whole
        // list, and Unmodified shields the head itself from such vectors.
        _particles[head].Flags = ParticleFlags.KeepAtDeath | ParticleFlags.Modifier | ParticleFlags.Unmodified | ParticleFlags.Chain;
        return e;
    }

    /// <summary>
    /// Returns the Sentinel when the pool is full; Link ignores it, so callers must check before
    /// writing the particle.
    /// </summary>
    public short AllocParticle(Emitter e, int life)
    {
        short id = AllocSlot(life);
        Link(e, id);
        return id;
    }

    /// <summary>
    /// Uses the same flags as an emitter head: a Chain modifier whose Vector reaches every particle
    /// of the emitter, but which is itself neither drawn nor freed at death.
    /// </summary>
    public short AllocModifier(Emitter e, int life)
    {
        short id = AllocSlot(life);
        _particles[id].Flags = ParticleFlags.KeepAtDeath | ParticleFlags.Modifier | ParticleFlags.Unmodified | ParticleFlags.Chain;
        Link(e, id);
        return id;
    }

    /// <summary>
    /// Returns false when the destination emitter is not in use, in which case the particle has
    /// been freed instead of moved; the Sentinel counts as moved.
    /// </summary>
    public bool MoveParticle(short id, Emitter to)
    {
        if (id == Sentinel)
            return true;
        Unlink(id);
        if (!to.InUse)
        {
            _freeParticles[--_usedParticles] = _particles[id].Id;
            return false;
        }
        Link(to, id);
        return true;
    }

    /// <summary>
    /// Unlinks before pushing the id back so the list's neighbours are rejoined. The Sentinel is
    /// ignored because it is not a pooled particle.
    /// </summary>
    public void FreeParticle(int id)
    {
        if (id == Sentinel)
            return;
        Unlink(id);
        _freeParticles[--_usedParticles] = _particles[id].Id;
    }

    /// <summary>
    /// With wait set and WaitForParticles on, the emitter stays alive while any non-modifier
    /// particle remains in its list. Otherwise the whole list and then the head go back to the
    /// pool.
    /// </summary>
    public void Free(Emitter e, bool wait = false)
    {
        if (!e.InUse)
            return;
        if (wait && e.Flags.HasFlag(EmitterFlags.WaitForParticles))
        {
            for (int i = _particles[e.Head].Next; i != -1; i = _particles[i].Next)
                if (!_particles[i].Flags.HasFlag(ParticleFlags.Modifier))
                    return;
        }
        // next is read first because FreeParticle clears the particle's links.
        for (int i = _particles[e.Head].Next; i != -1;)
        {
            int next = _particles[i].Next;
            FreeParticle(i);
            i = next;
        }
        FreeParticle(e.Head);
        e.Flags = EmitterFlags.None;
        e.Life = 0;
        _freeEmitters[--_usedEmitters] = (short)e.Slot;
    }

    /// <summary>
    /// Returns false for a lifetime below 1 or when no emitter or head slot is free.
    /// </summary>
    public bool Start(DRADALIA.Plugins.Records.ParticleEmitter record, IParticleAnchor anchor)
    {
        if (record.Lifetime < 1 || record.ParticleLifetime < 1)
            return false;

        // Place becomes the per-frame update, so the emitter follows its locator. A record with
        // Interval 0 gets no spawn callback and only emits its Burst.
        Emitter? e = AllocEmitter(record.Lifetime, record.Texture, record.Interval,
            Place, record.Interval != 0 ? SpawnFromRecord : null);
        if (e is null)
            return false;
        e.Record = record;
        e.Anchor = anchor;
        e.Delay = record.Delay;
        e.Position = record.Position;
        e.TargetPosition = record.TargetPosition;
        e.Direction = record.Direction;
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.BounceAtZero))
        {
            e.Floor = 0;
            e.Flags |= EmitterFlags.Bounces;
        }
        ref Particle head = ref _particles[e.Head];
        head.Flags |= ParticleFlags.MultiplyByW | ParticleFlags.AddVelocity;
        // W carries the scale and MultiplyByW multiplies by it. For Acceleration (0, -10, 0),
        // scale 1 and dt 2, each frame adds -10 * 0.006 * 2 = -0.12 to every particle's Y
        // velocity.
        head.Vector = Scaled(record.Acceleration, record.AccelerationScale);
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.AccelerationChanges))
            Changer(e, e.Head, Scaled(record.AccelerationChange, record.AccelerationChangeScale));
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Acceleration2))
        {
            short m = AllocModifier(e, record.Lifetime);
            if (m != Sentinel)
            {
                _particles[m].Flags |= ParticleFlags.MultiplyByW | ParticleFlags.AddVelocity;
                _particles[m].Vector = Scaled(record.Acceleration2, record.Acceleration2Scale);
            }
            if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Acceleration2Changes))
                Changer(e, m, Scaled(record.Acceleration2Change, record.Acceleration2ChangeScale));
        }
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Scales))
        {
            short m = AllocModifier(e, record.Lifetime);
            if (m != Sentinel)
            {
                // Spread so that a particle spawned at MinScale reaches EndScale when its life
                // runs out. MinScale 1, EndScale 3 and ParticleLifetime 100 give 0.02 per tick, so
                // 0.04 per 2-tick frame, added to both scale axes with weight 1.
                float per = (record.EndScale - record.MinScale) / record.ParticleLifetime;
                _particles[m].Flags |= ParticleFlags.AddScale;
                _particles[m].Vector = new Vector4(per, per, per, 0);
            }
        }
        // Places the emitter once before the burst, so burst particles start at the locator rather
        // than at the record's position.
        Place(this, e);
        for (int i = 0; i < record.Burst; i++)
            SpawnFromRecord(this, e);
        return true;
    }

    /// <summary>
    /// True while any active emitter was started on it.
    /// </summary>
    public bool HasEmitters(IParticleAnchor anchor) => _emitters.Any(e => e.InUse && ReferenceEquals(e.Anchor, anchor));

    /// <summary>
    /// Frees immediately and ignores WaitForParticles.
    /// </summary>
    public void Stop(IParticleAnchor anchor)
    {
        foreach (Emitter e in _emitters)
            if (e.InUse && ReferenceEquals(e.Anchor, anchor))
                Free(e);
    }

    /// <summary>
    /// Emitters whose Life is 0 or below, for example those held at 0 by KeepAtEnd, are left
    /// running.
    /// </summary>
    public void KillActive()
    {
        foreach (Emitter e in _emitters)
            if (e.InUse && e.Life > 0)
                Free(e);
    }

    /// <summary>
    /// Free returns early for emitters not in use, so every emitter can be passed.
    /// </summary>
    public void Clear()
    {
        foreach (Emitter e in _emitters)
            Free(e);
        _sprites.Clear();
    }

    /// <summary>
    /// delta is in ticks and dt is the same value as a float for the per-particle math. When only
    /// is given, emitters it rejects are skipped for this frame.
    /// </summary>
    public void Frame(int delta, Func<Emitter, bool>? only = null)
    {
        _sprites.Clear();
        float dt = delta;
        foreach (Emitter e in _emitters)
        {
            if (!e.InUse || (only is not null && !only(e)))
                continue;
            var anchor = e.Anchor;
            // An emitter whose anchor is no longer alive is freed at once, without waiting for its
            // particles.
            if (anchor is not null && !anchor.Alive)
                Free(e);
            else if (e.Delay > 0)
                e.Delay = Math.Max(e.Delay - delta, 0);
            else
            {
                // A negative Life skips update and stepping and goes straight to the end-of-life
                // handling.
                if (e.Life >= 0)
                {
                    e.Update?.Invoke(this, e);
                    if (e.Flags.HasFlag(EmitterFlags.Moves) && e.Sphere is { } sphere && World is { } world)
                        SpherePhysics.Step(world, sphere, delta);
                    // Life drops before spawning, so nothing is spawned on the frame the emitter's
                    // Life reaches 0.
                    e.Life -= delta;

                    EmitterCallback? spawn = e.Spawn;
                    if (spawn is not null && e.Life > 0)
                    {
                        // Without SpawnTicks the spawner is tried once per frame. With SpawnTicks
                        // it runs on a tick clock: SpawnTicks 1 with delta 2 calls Spawn twice per
                        // frame after the first, each time with delta 1.
                        if (e.SpawnTicks <= 0)
                            Spawn(e, spawn, delta);
                        else
                        {
                            for (; e.SpawnClock <= 0; e.SpawnClock += e.SpawnTicks)
                                Spawn(e, spawn, e.SpawnTicks);
                            e.SpawnClock -= delta;
                        }
                    }

                    // Particles spawned above are stepped in this same frame, and their New flag
                    // keeps them from being drawn until the next one.
                    StepList(e, delta, dt);

                    if (e.Life > 0)
                        continue;
                }
                // KeepAtEnd pins Life to 0 so that later frames still step the particles. Without
                // it Life stays negative and later frames skip stepping.
                if (e.Flags.HasFlag(EmitterFlags.KeepAtEnd))
                    e.Life = 0;
                if (e.Flags.HasFlag(EmitterFlags.FreeAtEnd))
                    Free(e, wait: true);
            }
        }
    }

    /// <summary>
    /// Counter counts ticks down to the next spawn. Interval 4 with delta 2 spawns, then waits
    /// while Counter goes 4 to 2 to 0, so it spawns every third frame. A negative Interval spawns
    /// that many each call; -3 gives three per frame because Counter then stays below 0.
    /// </summary>
    private void Spawn(Emitter e, EmitterCallback spawn, int delta)
    {
        if (e.Counter > 0) { e.Counter -= delta; return; }
        e.Counter = e.Interval;
        for (int i = 0; i < (e.Interval >= 0 ? 1 : -e.Interval); i++)
            spawn(this, e);
    }

    /// <summary>
    /// Walks the list from the head, which is stepped too, so its Life ages alongside the
    /// emitter's.
    /// </summary>
    private void StepList(Emitter e, int delta, float dt)
    {
        int i = e.Head;
        while (i != -1)
        {
            ref Particle p = ref _particles[i];
            if (p.Life >= 0)
            {
                p.Life = (short)(p.Life - delta);
                StepParticle(ref p, e, dt);
                if (p.Flags.HasFlag(ParticleFlags.Visible) && p.Life > 0)
                {
                    // The first step after a spawn only clears New, so a particle is first drawn
                    // after it has moved once.
                    if (p.Flags.HasFlag(ParticleFlags.New))
                        p.Flags &= ~ParticleFlags.New;
                    else
                        Draw(e, ref p);
                }
            }
            // Read before any free, because FreeParticle resets Next.
            int next = p.Next;
            if (p.Life < 1)
            {
                // KeepAtDeath hides the particle and pins Life to 0 so it stays linked.
                if (p.Flags.HasFlag(ParticleFlags.KeepAtDeath))
                {
                    p.Flags &= ~ParticleFlags.Visible;
                    p.Life = 0;
                }
                if (p.Flags.HasFlag(ParticleFlags.FreeAtDeath))
                    FreeParticle(i);
            }
            else if (i != e.Head)
            {
                // The step callback only sees live non-head particles, after they have been moved
                // and drawn.
                e.Step?.Invoke(this, e, ref p);
            }
            i = next;
        }
    }

    private void Draw(Emitter e, ref Particle p)
    {
        // Anchor alpha scales the sprite's alpha, so 200 with anchor alpha 128 becomes 200 * 128 /
        // 255 = 100. Alpha 0 draws nothing but still records the position.
        byte alpha = e.Anchor?.Alpha ?? 255;
        if (alpha != 0)
        {
            DRADALIA.Plugins.Records.Rgba color = Bytes(p.Color);
            if (alpha != 255)
                color.A = (byte)(color.A * alpha / 255);
            // The previous position is the one stored at the last draw, or the current one on the
            // first draw; the size is Scale times SquareSide.
            _sprites.Add(new ParticleSprite(
                e.Slot,
                e.Texture,
                p.Position,
                p.WasDrawn ? p.LastDrawn : p.Position,
                p.Scale * SquareSide,
                color,
                p.Flags.HasFlag(ParticleFlags.OwnOrientation) ? p.Orientation : null));
        }
        p.LastDrawn = p.Position;
        p.WasDrawn = true;
    }

    /// <summary>
    /// Limited by MaxParticles rather than Capacity. When the pool is full this returns the
    /// Sentinel, but still resets the Sentinel slot and sets its flags.
    /// </summary>
    private short AllocSlot(int life)
    {
        short id = _usedParticles < MaxParticles ? _freeParticles[_usedParticles++] : Sentinel;
        ref Particle p = ref _particles[id];
        p.Reset();
        p.Flags = ParticleFlags.FreeAtDeath | ParticleFlags.Visible | ParticleFlags.New;
        p.Life = (short)life;
        return id;
    }

    /// <summary>
    /// Adds an invisible particle whose AddToTarget adds change * dt to the target's Vector on each
    /// step, for the emitter's remaining life. Without MultiplyByW its weight is 1, and the targets
    /// used in Start are heads or modifiers, which are Unmodified, so nothing else about them
    /// changes.
    /// </summary>
    private void Changer(Emitter e, short target, Vector4 change)
    {
        short id = AllocParticle(e, e.Life);
        if (id == Sentinel)
            return;
        ref Particle p = ref _particles[id];
        p.Flags = (p.Flags | ParticleFlags.AddToTarget) & ~ParticleFlags.Visible;
        p.Target = target;
        p.Vector = change;
    }

    /// <summary>
    /// Inserts right after the head, so the newest particle is stepped first among its siblings.
    /// </summary>
    private void Link(Emitter e, short id)
    {
        if (id == Sentinel)
            return;
        ref Particle head = ref _particles[e.Head];
        ref Particle q = ref _particles[id];
        q.Next = head.Next;
        q.Previous = head.Id;
        head.Next = id;
        if (q.Next != -1)
            _particles[q.Next].Previous = id;
    }

    /// <summary>
    /// Clears both links so a later Link starts from a detached particle.
    /// </summary>
    private void Unlink(int id)
    {
        ref Particle p = ref _particles[id];
        if (p.Previous != -1)
            _particles[p.Previous].Next = p.Next;
        if (p.Next != -1)
            _particles[p.Next].Previous = p.Previous;
        p.Previous = p.Next = -1;
    }

    /// <summary>
    /// When the locator cannot be resolved, the emitter gets fallback vectors and Life 0, which
    /// ends it through the end-of-life path during the current or next frame.
    /// </summary>
    private static void Place(ParticleHead head, Emitter e)
    {
        DRADALIA.Plugins.Records.ParticleEmitter record = e.Record;
        if (!e.Anchor!.TryLocator(record.Locator, out Matrix4x4 locator))
        {
            e.Position = Vector3.Zero;
            e.Direction = Vector3.UnitY;
            e.TargetPosition = Vector3.One;
            e.Life = 0;
            return;
        }
        e.Position = locator.Translation;
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.LocatorNormal))
        {
            // Uses the locator's second row as the direction, and zero components become 0.0001 so
            // no axis is exactly zero.
            Vector3 d = Vector3.Normalize(new Vector3(locator.M21, locator.M22, locator.M23));
            e.Direction = new Vector3(d.X == 0 ? 0.0001f : d.X, d.Y == 0 ? 0.0001f : d.Y, d.Z == 0 ? 0.0001f : d.Z);
        }
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Target)
            && e.Anchor.TryLocator(record.Target, out Matrix4x4 target))
            e.TargetPosition = target.Translation;
    }

    /// <summary>
    /// All random draws happen before the Sentinel check, so a full pool consumes the same random
    /// numbers as a successful spawn.
    /// </summary>
    private static void SpawnFromRecord(ParticleHead head, Emitter e)
    {
        DRADALIA.Plugins.Records.ParticleEmitter record = e.Record;
        short start = head.AllocParticle(e, record.ParticleLifetime);
        // ExactSpawnJitter puts spawns on a sphere of radius SpawnJitter; otherwise the offset
        // length is random between 0 and SpawnJitter.
        Vector3 spawned = head.Direction(record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.ExactSpawnJitter) ? record.SpawnJitter : head.FloatRange(0, record.SpawnJitter));
        Vector3 position = e.Position + spawned;

        Vector3 velocity = head.Direction(record.VelocityJitter) + e.Direction * record.Speed;
        velocity *= Units;
        float scale = head.FloatRange(record.MinScale, record.MaxScale);
        Vector4 color = new(
            head.FloatRange(Byte(record.MinColor.R), Byte(record.MaxColor.R)),
            head.FloatRange(Byte(record.MinColor.G), Byte(record.MaxColor.G)),
            head.FloatRange(Byte(record.MinColor.B), Byte(record.MaxColor.B)),
            head.FloatRange(Byte(record.MinColor.A), Byte(record.MaxColor.A)));

        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Target))
        {
            Vector3 targeted = head.Direction(record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.ExactTargetJitter) ? record.TargetJitter : head.FloatRange(0, record.TargetJitter));
            // Adds the velocity that covers the distance to the jittered target over
            // ParticleLifetime ticks, without Units scaling. An offset of 100 with lifetime 50
            // adds 2 per tick, and 50 ticks of movement carry the particle the full 100.
            velocity += (targeted + e.TargetPosition - position) * (float)(1.0 / record.ParticleLifetime);
        }
        if (start == head.Sentinel)
            return;
        ref Particle p = ref head._particles[start];
        p.Position = position;
        p.Velocity = velocity;
        p.Scale = new Vector2(scale, scale);
        p.Color = color;
        if (record.Flags.HasFlag(DRADALIA.Plugins.Records.ParticleEmitterFlags.Fade))
        {
            Vector4 fadeColor = new(Byte(record.FadeColor.R), Byte(record.FadeColor.G), Byte(record.FadeColor.B), Byte(record.FadeColor.A));
            // Moves the color to FadeColor over the particle's life; alpha 1 fading to 0 over 100
            // ticks gives -0.01 per tick. Setting Target to its own Id makes ApplyVector apply the
            // vector to the particle itself.
            p.Vector = (fadeColor - color) * (float)(1.0 / record.ParticleLifetime);
            p.Target = p.Id;
            p.Flags |= ParticleFlags.AddColor;
        }
    }

    /// <summary>
    /// Moves by Velocity * dt. On crossing a bouncing emitter's floor, Y becomes newY minus the old
    /// Y velocity, and velocity keeps 0.6 of its size with Y reversed, so a Y velocity of -10
    /// becomes 6.
    /// </summary>
    private void StepParticle(ref Particle p, Emitter e, float dt)
    {
        float oldY = p.Velocity.Y;
        float newY = p.Position.Y + oldY * dt;
        p.Position = new Vector3(p.Position.X + p.Velocity.X * dt, newY, p.Position.Z + p.Velocity.Z * dt);
        if (e.Flags.HasFlag(EmitterFlags.Bounces) && newY < e.Floor)
        {
            p.Position.Y = newY - oldY;
            p.Velocity = new Vector3((float)(p.Velocity.X * Bounce), (float)(oldY * -Bounce), (float)(p.Velocity.Z * Bounce));
        }
        // A Chain particle applies its Vector to the head and every particle after it; otherwise
        // the Vector goes only to Target, if one is set.
        if (p.Flags.HasFlag(ParticleFlags.Chain))
            ApplyVector(p.Vector, p.Flags, e.Head, dt);
        else if (p.Target != -1)
            ApplyVector(p.Vector, p.Flags, p.Target, dt);
    }

    /// <summary>
    /// flags belong to the particle supplying v, while Unmodified is read from each receiver, so
    /// heads and modifiers only receive changes to their Vector through AddToTarget.
    /// </summary>
    private void ApplyVector(Vector4 v, ParticleFlags flags, int target, float dt)
    {
        for (int i = target; i != -1;)
        {
            ref Particle p = ref _particles[i];
            i = flags.HasFlag(ParticleFlags.Chain) ? p.Next : -1;
            float w = flags.HasFlag(ParticleFlags.MultiplyByW) ? v.W : 1.0f;
            if (flags.HasFlag(ParticleFlags.AddToTarget))
                p.Vector += new Vector4(v.X * dt * w, v.Y * dt * w, v.Z * dt * w, v.W * dt * w);
            if (p.Flags.HasFlag(ParticleFlags.Unmodified))
                continue;
            if (flags.HasFlag(ParticleFlags.AddPosition))
                p.Position += new Vector3(v.X * dt * w, v.Y * dt * w, v.Z * dt * w);
            if (flags.HasFlag(ParticleFlags.AddVelocity))
                p.Velocity += new Vector3(v.X * dt * w, v.Y * dt * w, v.Z * dt * w);
            // Color is clamped to 0..1 and scale to at least 0 after each addition.
            if (flags.HasFlag(ParticleFlags.AddColor))
                p.Color = Vector4.Clamp(p.Color + new Vector4(v.X * dt * w, v.Y * dt * w, v.Z * dt * w, v.W * dt * w),
                    Vector4.Zero, Vector4.One);
            if (flags.HasFlag(ParticleFlags.AddScale))
                p.Scale = Vector2.Max(p.Scale + new Vector2(v.X * dt * w, v.Y * dt * w), Vector2.Zero);
        }
    }

    public float FloatRange(float a, float b) => Random.Between(a, b);
    /// <summary>
    /// Samples a point in the square from -1 to 1, nudges a zero x so the vector is never zero, and
    /// rescales it to length.
    /// </summary>
    public static Vector2 Direction2(IRandom random, float length)
    {
        float x = random.Between(-1, 1), y = random.Between(-1, 1);
        if (x == 0) x = 1e-6f;
        Vector2 d = new(x, y);
        return d / Math.Max(d.Length(), 1e-6f) * length;
    }

    /// <summary>
    /// Uses the same construction in 3D with this head's random source.
    /// </summary>
    public Vector3 Direction(float length)
    {
        float x = FloatRange(-1, 1), y = FloatRange(-1, 1), z = FloatRange(-1, 1);
        if (x == 0) x = 1e-6f;
        Vector3 d = new(x, y, z);
        return d / Math.Max(d.Length(), 1e-6f) * length;
    }

    /// <summary>
    /// Maps a 0..255 channel byte onto 0..1.
    /// </summary>
    private static float Byte(byte b) => (float)(b / 255.0);
    /// <summary>
    /// Scales xyz into per-tick units and keeps w unscaled, for use as a MultiplyByW weight.
    /// </summary>
    private static Vector4 Scaled(Vector3 xyz, float w) => new(xyz * Units, w);
}
