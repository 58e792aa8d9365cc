/*
 * Runs the on-screen side of spell and potion casts on a fixed tick. Start and StartPotion take a
 * cast slot from a pool. They reference-count the characters involved as body entries and place
 * visuals at their feet or head. They also queue lasting auras, and the default spell path dims
 * the sky and sets a glow. Each Tick steps every live visual: actor visuals follow a host motion,
 * and auras fade in and out in turns on a shared or per-character lane. Housekeep then frees
 * finished visuals, and a cast is retired with its body references released once all its visuals
 * are gone and any held time has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Sky;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The world's side of spells: visuals, glows, the dimmed sky, and the eased
/// time.
/// </summary>
public sealed class SpellFx
{
    /// <summary>
    /// Length of one aura's fade in and out, in lane ticks; the lane clock only advances while no
    /// cast window is running.
    /// </summary>
    public const int AuraTicks = 125;
    /// <summary>
    /// How long a default spell cast pauses aura lanes and drives AuraFade toward zero.
    /// </summary>
    public const int CastWindowTicks = 300;
    public const int GlowTicks = 150;
    public const float FadeTicks = 30f;
    public const int SkyDimTicks = 150;
    public const float SkyDim = 0.5f;
    public const float TimeEaseTicks = 60f;

    public const int MaxCasts = 64;
    public const int MaxVisuals = 128;
    public const int MaxBodies = 16;

    /// <summary>
    /// Upper bound of the sine argument in StepVisual, so an aura's alpha rises from zero to a peak
    /// near mid-play and falls back near zero by AuraTicks.
    /// </summary>
    private const double HumpPi = 3.14;

    public static readonly int LoadDelayTicks = Cadence.Frames(5);

    private readonly MagicRecord? _magic;
    private readonly GameClock? _clock;

    /// <summary>
    /// Casts, visuals and bodies live in fixed arrays indexed by handles from the matching Pool; -1
    /// is used throughout as "no handle".
    /// </summary>
    private readonly SpellFxCast?[] _casts = new SpellFxCast?[MaxCasts];
    private readonly SpellFxVisual?[] _visuals = new SpellFxVisual?[MaxVisuals];
    private readonly Player?[] _bodies = new Player?[MaxBodies];
    private readonly Pool _castPool = new(MaxCasts);
    private readonly Pool _visualPool = new(MaxVisuals);
    private readonly Pool _bodyPool = new(MaxBodies);
    private readonly Lane _lane = new();

    /// <summary>
    /// Aura visuals queued but not yet freed across the whole battle; in Battle turns, a new aura
    /// starts at once only when this reaches one.
    /// </summary>
    private int _auraCount;
    /// <summary>
    /// Counts down from CastWindowTicks; while above zero, lane time is frozen and _fadeRamp
    /// climbs.
    /// </summary>
    private int _castWindow;
    /// <summary>
    /// Ticks toward full aura fade-out, from 0 to FadeTicks, feeding AuraFade through a quarter
    /// cosine.
    /// </summary>
    private int _fadeRamp;
    private int _skyTimer;
    private AuraTurns _turns;
    private bool _skyDimmed;

    /// <summary>Dims the sky around a cast and brings it back.</summary>
    public SkyBrightness Sky { get; } = new();

    /// <summary>How far auras are faded down by a running cast this instant.</summary>
    public float AuraFade { get; private set; } = 1f;

    internal SpellFx(GameClock clock, MagicRecord? magic)
    {
        _clock = clock;
        _magic = magic;
    }

    /// <summary>Told when a visual begins and ends.</summary>
    internal Action<CombatCue>? Cue { get; set; }

    public IEnumerable<SpellFxVisual> Visuals =>
        _visuals.OfType<SpellFxVisual>().Where(v => v.Live);

    public IEnumerable<SpellFxCast> Casts =>
        _casts.OfType<SpellFxCast>().Where(c => c.Live);

    public int AurasPending => _auraCount;

    /// <summary>One aura at a time across the battle, or one at a time per character.</summary>
    public AuraTurns Turns
    {
        get => _turns;
        set
        {
            // The lanes are restarted only on a real change, so setting the same value leaves
            // running auras alone.
            if (value == _turns)
            {
                return;
            }

            _turns = value;
            RestartTurns();
        }
    }

    /// <summary>
    /// Shows a cast: the visuals the spell names, the effect glow, the dimmed sky, and the eased
    /// time.
    /// </summary>
    public SpellFxCast? Start(Combatant caster, Combatant target, SpellRecord spell, SpellVisualKind kind)
    {
        // When every cast slot is taken, nothing is shown and null is returned.
        var cast = NewCast(spell.Id, spell.Effects ?? Array.Empty<Effect>());
        if (cast is null)
        {
            return null;
        }

        // Acquire is called twice, so a character casting on itself gets two references on one
        // body entry and is released twice in Housekeep.
        cast.Caster = Acquire(caster);
        cast.Target = Acquire(target);

        var v = spell.Visuals;
        switch (kind)
        {
            // A failed cast shows only the magic record's refused visual on the caster, turned
            // toward the target; no aura, sky dim or glow.
            case SpellVisualKind.Failed:
                cast.First = Add(cast.Caster, SpellFxRole.Refused, _magic?.Refused, false);
                Attach(cast.First, cast.Target);
                break;
            // A resisted cast shows only the resisted visual on the target, turned toward the
            // caster.
            case SpellVisualKind.Resisted:
                cast.Second = Add(cast.Target, SpellFxRole.Resisted, _magic?.Resisted, false);
                Attach(cast.Second, cast.Caster);
                break;
            default:
                cast.First = Add(cast.Caster, SpellFxRole.Caster, v?.Caster, false);
                // The target visual is raised to the head height (Look.Height times Look.Scale)
                // only when the spell's visuals ask for it.
                cast.Second = Add(cast.Target, SpellFxRole.Target, v?.Target, v?.TargetAtHead ?? false);
                cast.Lasting = Add(cast.Target, SpellFxRole.Aura, v?.Aura, false);
                Attach(cast.First, cast.Target);
                Attach(cast.Second, cast.Caster);
                QueueAura(cast.Target, cast.Lasting);
                DimSky();
                Glow(cast.Caster);
                Glow(cast.Target);
                var night = cast.Effects.OfType<PartOfDayEffect>().FirstOrDefault();
                if (night is not null)
                {
                    // Only the first part-of-day effect is used: a Night effect eases the shown
                    // time to 1 and any other to SkyDim, over TimeEaseTicks.
                    _clock?.ShowTimeOfDay(night.Night ? 1f : SkyDim, TimeEaseTicks);
                }

                if (cast.HoldsPose)
                {
                    Hold(cast.Target);
                }
                break;
        }

        // The visual that carries the strike fraction is the target one when it exists and the
        // caster one otherwise, and Struck reads the same choice.
        cast.StrikesAtTarget = cast.Second >= 0;
        var struck = cast.StrikesAtTarget ? cast.Second : cast.First;
        if (struck >= 0)
        {
            _visuals[struck]!.Strike = spell.Strike;
        }

        cast.Live = true;
        Started(cast);
        return cast;
    }

    /// <summary>Whether the cast's effect has been struck; true when it has no visuals.</summary>
    internal bool Struck(SpellFxCast cast)
    {
        var i = cast.StrikesAtTarget ? cast.Second : cast.First;
        // A missing or already freed visual counts as struck, so callers waiting on the strike are
        // not held up.
        return i < 0 || _visuals[i] is not { } v || v.Struck;
    }

    /// <summary>A potion's effect, with the potion's own visuals.</summary>
    public SpellFxCast? StartPotion(Combatant on, ItemRecord potion)
    {
        var cast = NewCast(potion.Id, potion.Effects ?? Array.Empty<Effect>());
        if (cast is null)
        {
            return null;
        }

        // A potion is drunk by whoever holds it, so its effect plays on one character in place.
        cast.Caster = Acquire(on);
        // Both references point at the same body entry, so it holds two references until the cast
        // is freed.
        cast.Target = Acquire(on);
        cast.Second = Add(cast.Target, SpellFxRole.Potion, potion.Visuals?.Target, false);
        cast.Lasting = Add(cast.Target, SpellFxRole.PotionAura, potion.Visuals?.Aura, false);
        Attach(cast.Second, cast.Caster);
        QueueAura(cast.Target, cast.Lasting);
        cast.Live = true;
        Started(cast);
        return cast;
    }

    private void Started(SpellFxCast cast)
    {
        // Each slot that got a visual raises one started cue; slots left at -1 are skipped.
        foreach (var handle in new[] { cast.First, cast.Second, cast.Lasting })
        {
            if (handle >= 0 && _visuals[handle] is { } v)
            {
                Cue?.Invoke(new SpellVisualStarted(v));
            }
        }
    }

    private SpellFxCast? NewCast(RecordId source, IReadOnlyList<Effect> effects)
    {
        var handle = _castPool.Take();
        // The cast is stored at the pool handle so Housekeep and EndEffect can find it by
        // cast.Handle.
        return handle < 0 ? null : _casts[handle] = new SpellFxCast(this, handle, source, effects);
    }

    // -------------------------------------------------------------------------------- body links

    private int Acquire(Combatant c)
    {
        // Reuses the live entry for this character if there is one, adding a reference; otherwise
        // takes a new slot, or returns -1 when all MaxBodies are in use.
        for (var b = 0; b < MaxBodies; b++)
        {
            if (_bodies[b] is { Live: true } p && ReferenceEquals(p.Combatant, c))
            {
                p.Refs++;
                return b;
            }
        }

        var index = _bodyPool.Take();
        if (index >= 0)
        {
            _bodies[index] = new Player(c) { Live = true, Refs = 1, Cursor = 0 };
        }

        return index;
    }

    private void Release(int index)
    {
        if (index < 0 || _bodies[index] is not { } p)
        {
            return;
        }

        // The character is let go only when its last reference is released, so shared casts don't
        // clear each other's tint or pose.
        if (--p.Refs > 0)
        {
            return;
        }

        // A body cleared by ClearForBody has already been handed back by the caller, so its tint,
        // unfog and pose are left as they are.
        if (!p.Cleared)
        {
            LetGo(p.Combatant);
        }

        _bodies[index] = null;
        _bodyPool.Give(index);
    }

    private int Add(int owner, SpellFxRole role, RecordId? id, bool atHead)
    {
        // No visual is made when the record names none, the body slot failed or the visual pool is
        // full; the caller gets -1 and the slot stays empty.
        if (id is not { } fw || owner < 0 || _bodies[owner] is not { } player)
        {
            return -1;
        }

        var body = player.Combatant;
        var height = atHead ? body.Look.Height * body.Look.Scale : 0f;
        var handle = _visualPool.Take();
        if (handle < 0)
        {
            return -1;
        }

        _visuals[handle] = new SpellFxVisual(handle, role, fw, body, height)
        {
            Position = Feet(body) + new Vector3(0, height, 0),
            RequestPending = role < SpellFxRole.Potion,
            Live = true,
        };
        // By default the visual faces its own owner until Attach points it at the other character.
        _visuals[handle]!.Other = body;
        return handle;
    }

    private void Attach(int handle, int other)
    {
        if (handle < 0 || other < 0 || _visuals[handle] is not { } v || _bodies[other] is not { } p)
        {
            return;
        }

        v.Other = p.Combatant;
    }

    private static Vector3 Feet(Combatant c)
    {
        var s = c.Body.Sphere;
        // The feet are the bottom of the body sphere: its centre lowered by the radius.
        return new Vector3(s.Position.X, s.Position.Y - s.Radius, s.Position.Z);
    }

    // ------------------------------------------------------------------------------------ timing

    private void QueueAura(int body, int handle)
    {
        if (handle < 0 || body < 0)
        {
            return;
        }

        // Both counters are raised even when the aura cannot start yet; FreeIfFinished lowers them
        // again.
        _auraCount++;
        var p = _bodies[body]!;
        p.Pending++;
        // Battle turns start the aura only if it is the only one pending anywhere; EachCharacter
        // turns start it if it is this body's only one. Later auras wait to be chained from the
        // one that ends.
        if ((_turns == AuraTurns.Battle ? _auraCount : p.Pending) == 1)
        {
            StartAura(handle);
        }
    }

    private void StartAura(int handle)
    {
        if (handle < 0 || _visuals[handle] is not { Live: true } v)
        {
            return;
        }

        v.Waiting = true;
        // Resetting the lane's time makes the new aura's hump start from zero; the load delay is
        // left to count down in StepVisual.
        LaneOf(v).Time = 0;
    }

    private Lane LaneOf(SpellFxVisual v) =>
        _turns == AuraTurns.EachCharacter && PlayerOf(v) is { } p ? p.Lane : _lane;

    private void RestartTurns()
    {
        // Actor visuals follow their motion and are not touched; every aura is stopped and hidden
        // before turns start again.
        foreach (var v in Visuals.Where(v => !v.IsActor))
        {
            v.Waiting = false;
            v.Playing = false;
            v.Loaded = false;
            v.Alpha = 0;
        }

        _lane.Time = _lane.LoadDelay = 0;
        foreach (var p in _bodies.OfType<Player>())
        {
            p.Lane.Time = p.Lane.LoadDelay = 0;
        }

        if (_turns == AuraTurns.Battle)
        {
            // In Battle turns only the first live aura in slot order is started, and the rest
            // chain on as it ends.
            var first = Visuals.FirstOrDefault(v => !v.IsActor);
            if (first is not null)
            {
                StartAura(first.Handle);
            }
        }
        else
        {
            foreach (var player in _bodies.OfType<Player>().Where(b => b.Live && b.Pending > 0))
            {
                StartAura(NextOf(player));
            }
        }
    }

    /// <summary>The next aura of the next body after this one that has one waiting.</summary>
    private int NextAura(int body)
    {
        var next = body;
        // Scans the following bodies in a circle, so the body itself is checked last; if none has
        // a pending aura, the same body is used.
        for (var step = 1; step <= MaxBodies; step++)
        {
            var i = (body + step) % MaxBodies;
            if (_bodies[i] is { Live: true, Pending: > 0 })
            {
                next = i;
                break;
            }
        }

        // An empty body slot gives -1, which StartAura ignores.
        return _bodies[next] is { } p ? NextOf(p) : -1;
    }

    /// <summary>Moves the body's cursor on to its next aura.</summary>
    private int NextOf(Player p)
    {
        var next = p.Cursor;
        // Scans visual slots after the cursor in a circle for a live aura owned by this character.
        // If none is found the cursor stays put and may name a dead slot, which StartAura then
        // ignores.
        for (var step = 1; step <= MaxVisuals; step++)
        {
            var i = (p.Cursor + step) % MaxVisuals;
            if (_visuals[i] is { Live: true, IsActor: false } v && ReferenceEquals(v.Owner, p.Combatant))
            {
                next = i;
                break;
            }
        }

        p.Cursor = next;
        return next;
    }

    // ------------------------------------------------------------------------ glows, sky and pose

    private void Glow(int body)
    {
        if (body < 0 || _bodies[body] is not { } p)
        {
            return;
        }

        p.Glow = GlowTicks;
        p.Glowing = true;
        // The tint fades in over FadeTicks and stays until StepGlows counts Glow down past zero,
        // about GlowTicks later.
        p.Combatant.Tint.Set(FadeTicks, Vector3.One);
        p.Combatant.Unfogged = true;
    }

    private void DimSky()
    {
        _skyDimmed = true;
        _skyTimer = SkyDimTicks;
        Sky.FadeTo(SkyDim, FadeTicks);
        // Each default cast restarts the cast window, so back-to-back casts keep the auras paused
        // and faded.
        _castWindow = CastWindowTicks;
    }

    private void Hold(int body)
    {
        if (body < 0 || _bodies[body] is not { } p)
        {
            return;
        }

        p.Holds++;
        p.Combatant.PoseHeld = true;
    }

    private void Unhold(int body)
    {
        if (body < 0 || _bodies[body] is not { } p)
        {
            return;
        }

        // The pose is released only when the last hold on the body is removed.
        if (p.Holds-- == 1)
        {
            p.Combatant.PoseHeld = false;
        }
    }

    /// <summary>Ends a cast's effect: lets time and pose go and asks its aura to stop.</summary>
    internal void EndEffect(SpellFxCast cast)
    {
        // A stale cast object whose slot has since been reused by another cast is ignored.
        if (!cast.Live || !ReferenceEquals(_casts[cast.Handle], cast))
        {
            return;
        }

        if (cast.HoldsTime)
        {
            cast.Ended = true;
            _clock?.ReleaseShownTime(TimeEaseTicks);
        }

        if (cast.HoldsPose)
        {
            Unhold(cast.Target);
        }

        if (cast.Lasting >= 0 && _visuals[cast.Lasting] is { } lasting)
        {
            // The aura is not cut off: StepVisual finishes it only once it is no longer playing.
            lasting.StopAsked = true;
        }
    }

    /// <summary>Stops following the character with its visuals.</summary>
    public void ClearForBody(Combatant c)
    {
        foreach (var p in _bodies)
        {
            if (p is { Live: true } && ReferenceEquals(p.Combatant, c))
            {
                p.Cleared = true;
            }
        }
    }

    // -------------------------------------------------------------------------------------- tick

    public void Tick(ISpellFxHost? host)
    {
        for (var i = 0; i < MaxVisuals; i++)
        {
            if (_visuals[i] is { Live: true } v)
            {
                StepVisual(v, host);
            }
        }

        StepGlows();
        Housekeep();
        Sky.Step(1);
        _clock?.StepShownOffset(1);
    }

    private void StepVisual(SpellFxVisual v, ISpellFxHost? host)
    {
        if (PlayerOf(v) is { Cleared: false })
        {
            v.Position = Feet(v.Owner) + new Vector3(0, v.Height, 0);
        }

        if (v.IsActor)
        {
            v.RequestPending = false;
            // Actor visuals step their motion five frames a tick until its state length is
            // reached; with no host or motion they strike and finish at once.
            var motion = host?.Motion(v);
            if (motion is not null && motion.Frame < motion.StateLength)
            {
                motion.Tick(5);
            }

            // Strike is a fraction of the state length: with length 40 and strike 0.5, the visual
            // counts as struck from frame 20.
            if (v.Strike is { } strike && (motion is null || motion.Frame >= (int)(motion.StateLength * strike)))
            {
                v.Struck = true;
            }

            if (motion is null || motion.Frame >= motion.StateLength)
            {
                v.Struck = true;
                v.Played = true;
                // A visual whose host is still emitting is kept until emitting stops.
                if (host is null || !host.Emitting(v))
                {
                    v.Finished = true;
                }
            }

            return;
        }

        if (v.Waiting)
        {
            var lane = LaneOf(v);
            // A waiting aura starts once the lane's load delay is zero, then sets the delay again,
            // so the next aura on that lane waits LoadDelayTicks ticks of waiting first.
            if (lane.LoadDelay == 0)
            {
                v.Loaded = true;
                v.Waiting = false;
                v.Playing = true;
                lane.LoadDelay = LoadDelayTicks;
            }
            else
            {
                lane.LoadDelay--;
            }
        }

        var ended = false;
        if (v.Playing)
        {
            var lane = LaneOf(v);
            if (_castWindow == 0)
            {
                // Lane time stands still while a cast window runs, pausing the aura mid-hump.
                lane.Time++;
            }

            if (lane.Time >= AuraTicks)
            {
                v.Playing = false;
                ended = true;
            }
            else
            {
                // Alpha is a sine hump scaled by AuraFade: at lane time 62 of 125 the sine is
                // about 1, giving 255 at full fade, or about 180 with AuraFade near 0.707.
                v.Alpha = (byte)(int)(Math.Sin(lane.Time / (double)AuraTicks * HumpPi) * 255d * AuraFade);
            }
        }

        if (ended)
        {
            v.Loaded = false;
            v.Alpha = 0;
            // When an aura ends, the next is chained: in Battle turns the next body in a circle
            // with one pending, otherwise the same body's next aura.
            if (_turns == AuraTurns.Battle)
            {
                StartAura(NextAura(BodyIndex(v.Owner)));
            }
            else if (PlayerOf(v) is { } p)
            {
                StartAura(NextOf(p));
            }
        }

        // A stop asked by EndEffect is honoured only between plays, so a playing aura finishes its
        // hump first.
        if (v.StopAsked && !v.Playing)
        {
            v.StopAsked = false;
            v.Waiting = false;
            v.Finished = true;
        }
    }

    private void StepGlows()
    {
        foreach (var p in _bodies)
        {
            if (p is not { Live: true, Glowing: true })
            {
                continue;
            }

            // Glow counts down once a tick; when it drops below one the tint fades out and fog
            // returns.
            if (p.Glow < 1)
            {
                p.Combatant.Tint.Clear(FadeTicks);
                p.Combatant.Unfogged = false;
                p.Glowing = false;
            }
            else
            {
                p.Glow--;
            }
        }
    }

    private void Housekeep()
    {
        if (_skyDimmed)
        {
            if (_skyTimer < 1)
            {
                // After SkyDimTicks the sky eases back to full brightness over FadeTicks.
                Sky.FadeTo(1f, FadeTicks);
                _skyDimmed = false;
            }
            else
            {
                _skyTimer--;
            }
        }

        if (_castWindow == 0)
        {
            _fadeRamp = Math.Max(0, _fadeRamp - 1);
        }
        else
        {
            _fadeRamp = Math.Min((int)FadeTicks, _fadeRamp + 1);
            _castWindow = Math.Max(0, _castWindow - 1);
        }

        // At ramp 15 the fade is cos(π/4), about 0.707; at 30 the auras are fully hidden, at 0
        // fully shown.
        AuraFade = MathF.Cos(_fadeRamp / FadeTicks * (MathF.PI / 2f));

        for (var i = 0; i < MaxCasts; i++)
        {
            if (_casts[i] is not { Live: true } cast)
            {
                continue;
            }

            cast.First = FreeIfFinished(cast.First);
            cast.Second = FreeIfFinished(cast.Second);
            cast.Lasting = FreeIfFinished(cast.Lasting);
            // A cast is retired only when all three visuals are freed and, if it holds time,
            // EndEffect has ended it; its two body references are released then.
            if (cast.First < 0 && cast.Second < 0 && cast.Lasting < 0 && (!cast.HoldsTime || cast.Ended))
            {
                Release(cast.Caster);
                Release(cast.Target);
                cast.Live = false;
                _casts[i] = null;
                _castPool.Give(i);
            }
        }
    }

    private int FreeIfFinished(int handle)
    {
        if (handle < 0 || _visuals[handle] is not { } v || !v.Finished)
        {
            return handle;
        }

        // Only auras were counted in _auraCount and Pending, so only they are taken off here.
        if (!v.IsActor)
        {
            _auraCount--;
            if (PlayerOf(v) is { } p)
            {
                p.Pending--;
            }
        }

        v.Live = false;
        _visuals[handle] = null;
        _visualPool.Give(handle);
        // The ended cue fires after the slot is freed, carrying the visual object itself.
        Cue?.Invoke(new SpellVisualEnded(v));
        return -1;
    }

    /// <summary>Lets every character go and forgets every cast.</summary>
    public void Free()
    {
        foreach (var p in _bodies)
        {
            if (p is { Live: true, Cleared: false })
            {
                LetGo(p.Combatant);
            }
        }

        // Shown time is restored and every array emptied; the characters were let go first, while
        // their entries could still be read.
        _clock?.ClearShownOffset();
        Array.Clear(_casts);
        Array.Clear(_visuals);
        Array.Clear(_bodies);
        _auraCount = 0;
    }

    /// <summary>Takes off what the casts put on a character: its glow's tint, its unfog and its held pose.</summary>
    private static void LetGo(Combatant c)
    {
        c.Tint.Clear(FadeTicks);
        c.Unfogged = false;
        c.PoseHeld = false;
    }

    private Player? PlayerOf(SpellFxVisual v) =>
        _bodies.FirstOrDefault(p => p is { Live: true } && ReferenceEquals(p.Combatant, v.Owner));

    private int BodyIndex(Combatant c) =>
        Array.FindIndex(_bodies, p => p is { Live: true } && ReferenceEquals(p.Combatant, c));

    // ----------------------------------------------------------------------------------- helpers

    private sealed class Player
    {
        public bool Live;
        public bool Glowing;
        public bool Cleared;
        public int Refs;
        public int Glow;
        public int Holds;
        public int Pending;
        /// <summary>
        /// Index of this body's current aura in the visual array, advanced by NextOf.
        /// </summary>
        public int Cursor;

        public Player(Combatant combatant)
        {
            Combatant = combatant;
            Lane = new Lane();
        }

        public Combatant Combatant { get; }

        public Lane Lane { get; }
    }

    private sealed class Lane
    {
        public int Time;
        public int LoadDelay;
    }

    private sealed class Pool
    {
        private readonly int[] _free;
        private int _used;

        public Pool(int size)
        {
            _free = new int[size];
            for (var i = 0; i < size; i++)
            {
                _free[i] = i;
            }
        }

        /// <summary>
        /// Free indices are kept as a stack: Take hands out 0, 1, 2 in order and returns -1 once
        /// all are used.
        /// </summary>
        public int Take() => _used < _free.Length ? _free[_used++] : -1;

        /// <summary>
        /// A given index goes back on top of the stack and is the next one Take returns.
        /// </summary>
        public void Give(int index) => _free[--_used] = index;
    }
}
