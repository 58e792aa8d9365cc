/*
 * Runs one field battle and serves as the magic host that spells call back into. Press turns
 * button presses into menu, pause, targeting and attack requests. Tick advances one frame in a
 * fixed order: state-specific input, the crowd of bodies, the camera, sound and weather, the state
 * machine in Step (unless the log is holding), then markers, tints, effects, numbers, fade and
 * GUI. State, NextState and Current are shared by all of these and decide which step runs. Victory
 * and defeat settle flags, gold and memories through EndAs, and Leave applies the encounter's end
 * rule once the battle is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// One battle on the field.
/// </summary>
public sealed partial class Battle : IMagicHost
{
    // -----------------------------------------------------------------
    // Combatants and an actor's body
    // -----------------------------------------------------------------

    private readonly TargetSet _triesA = new(false);

    private readonly (int X, int Z)[] _path = new (int, int)[144];
    private readonly TargetSet _triesB = new(true);

    public TargetSet TargetsA { get; } = new(false);
    public TargetSet TargetsB { get; } = new(true);
    /// <summary>
    /// Starts at -1, before any index has been set.
    /// </summary>
    public int Target { get; private set; } = -1;
    public CombatNumbers Numbers { get; } = new();

    /// <summary>
    /// Read by Rule, which looks up the encounter rule for the setup's encounter flag.
    /// </summary>
    private CombatRecord _rules;

    /// <summary>What each button asks of the fight.</summary>
    public bool Press(MenuAction action)
    {
        // None returns before the aura check, so it never dismisses an aura.
        if (action == MenuAction.None) return false;
        // Any press but a release dismisses the aura first.
        if (action is not (MenuAction.DetailsRelease or MenuAction.AppraiseRelease)
            && DismissAura()) return true;
        // While a menu is open, only Up, Down and that menu's own release are handled; every other
        // action returns false and never reaches the switch below.
        var menu = Menu;
        if (menu is not null)
        {
            if (action is MenuAction.Up or MenuAction.Down)
            {
                MoveMenu(MenuActions.Vertical(action));
                return true;
            }
            // An items menu closes on AppraiseRelease and any other menu closes on DetailsRelease;
            // the other release does nothing.
            return action == (menu.Items ? MenuAction.AppraiseRelease : MenuAction.DetailsRelease)
                && CloseMenu(menu.Items);
        }
        switch (action)
        {
            case MenuAction.Appraise: return OpenMenu(true);
            case MenuAction.Details: return OpenMenu(false);
            case MenuAction.Start: return Pause();
            case MenuAction.TabPrevious: return Skip();
            // The handlers are tried in order and the first that returns true stops the chain, so
            // Confirm runs only when Attack declines.
            case MenuAction.Accept: return Attack() || Confirm() || SkipWalk();
            case MenuAction.Back: return Cancel();
            // Left steps +1 and Right -1 through the targets; outside the attack and spell
            // targeting states these presses fall to default and return false.
            case MenuAction.Left or MenuAction.Right when State is CombatState.TargetAttack or CombatState.TargetSpell:
                return StepTarget(action == MenuAction.Left ? 1 : -1);
            // Thrown aiming steps with the member keys instead, with MemberLeft as +1.
            case MenuAction.MemberLeft or MenuAction.MemberRight when State is CombatState.TargetThrown:
                return StepTarget(action == MenuAction.MemberLeft ? 1 : -1);
            default: return false;
        }
    }


    /// <summary>Receives the battle's cues.</summary>
    public ICombatHost Host { get; set; }

    public GameState Game { get; }
    public BattleSetup Setup { get; }
    public Arena Arena { get; }
    public CollisionWorld World { get; }

    /// <summary>The encounter in roster order; `NextReserve` walks it.</summary>
    public IReadOnlyList<RecordId> Enemies { get; }

    /// <summary>
    /// Exposes all 14 slots, including null ones.
    /// </summary>
    public IReadOnlyList<Combatant> Slots => _slots;
    /// <summary>
    /// OfType drops the null slots, so this yields only filled slots, in slot order.
    /// </summary>
    public IEnumerable<Combatant> Combatants => _slots.OfType<Combatant>();

    private readonly Combatant[] _slots = new Combatant[14];
    /// <summary>
    /// Applied only to the current, player-driven combatant during Turn; every other body steps at
    /// pace 1.
    /// </summary>
    public float Pace { get; set; } = 1f;
    public TurnOrder Order { get; } = new();
    /// <summary>Arena lifecycle.</summary>
    public CombatState State { get; private set; } = CombatState.Intro;
    public CombatCamera CombatCamera { get; private set; }

    /// <summary>The fullscreen veil the intro and the exits play behind.</summary>
    public ScreenFade Fade { get; } = new();

    /// <summary>The battle message readout.</summary>
    public CombatLog Lines { get; } = new();
    public CombatGui Gui { get; private set; }

    /// <summary>This tick's bodies — the living, and the dead still fading —
    /// in slot order. Rebuilt by `Crowd()`.</summary>
    private readonly List<Combatant> _crowd = new();

    public int PartySize { get; private set; }
    public int EnemiesOnField { get; private set; }

    /// <summary>The next roster index to summon.</summary>
    public int NextReserve { get; internal set; }
    public Combatant Leader { get; private set; }
    public int LeaderSlot { get; private set; } = -1;
    public bool HasFleePoints { get; private set; }

    /// <summary>
    /// Bodies counting down their Fading ticks; Crowd decrements them each tick and drops them at
    /// zero.
    /// </summary>
    private readonly List<Combatant> _fading = new();
    private readonly List<Character> _levelled = new();
    private readonly FrameGate _vanishFrame = new(2);
    /// <summary>
    /// Four cursors, each starting at -1.
    /// </summary>
    private readonly int[] _spellCursors = { -1, -1, -1, -1 };
    private readonly int[] _itemCursors = { -1, -1, -1, -1 };

    /// <summary>The markers above the bodies.</summary>
    public CombatMarkers Ring { get; } = new();
    private bool _stickCentred = true;
    private IReadOnlyList<RecordId> _rooted = Array.Empty<RecordId>();

    /// <summary>Points every aim at one combatant's cell.</summary>
    internal void FocusOn(Combatant c) => FocusAt(c.Cell);
    /// <summary>
    /// The chained assignment puts the area aim, the AI area centre and the thrown aim on the same
    /// point.
    /// </summary>
    internal void FocusAt(Vector2 at) => AreaAim = AiAreaCentre = ThrownAim = at;

    /// <summary>
    /// Controlled combatants use the AI area centre and all others use AreaAim.
    /// </summary>
    internal Vector2 AimCentre(Combatant c) => c.Controlled ? AiAreaCentre : AreaAim;

    public ArenaGrid Grid { get; }
    public CombatState NextState { get; private set; }
    public Combatant Current { get; internal set; }

    /// <summary>Both sides still standing.</summary>
    internal int InPlay => PartySize + EnemiesOnField;

    public (int Left, int Right, int Center) ActiveCounts { get; internal set; }

    /// <summary>
    /// Seeded from the setup; Unpause and IMagicHost.Flee both check it before any flight.
    /// </summary>
    public bool CanFlee { get; private set; }
    public FollowCamera Camera => CombatCamera.Camera;
    public IReadOnlyList<string> Log => Lines.History;
    public IReadOnlyList<string> Problems => _problems;

    /// <summary>
    /// True in any of the three leave states; Tick then reports Ended.
    /// </summary>
    public bool Over { get => State is CombatState.Leave or CombatState.LeaveFled or CombatState.LeaveToScript; }
    public bool Fled => State == CombatState.LeaveFled;

    /// <summary>
    /// Parsed as (State is Pause or PauseRequested) &amp;&amp; idle check. If Cadence.Frames gives
    /// 10, Step cues BattlePaused on the tenth paused tick, and from then on Tick returns Paused.
    /// </summary>
    private bool PauseDue => State is CombatState.Pause or CombatState.PauseRequested && _idle >= Cadence.Frames(PauseFrames);
    /// <summary>
    /// Only Pause is entered from a turn; PauseRequested comes from any other state.
    /// </summary>
    public bool PausedFromTurn => State == CombatState.Pause;

    private readonly List<string> _problems = new();

    // -----------------------------------------------------------------
    // Aiming: the aura target and the thrown-weapon cursor
    // -----------------------------------------------------------------

    /// <summary>The ground a thrown shot lands on.</summary>
    public Vector2 ThrownAim { get; private set; }

    public Vector2 AreaAim { get; private set; }

    // -----------------------------------------------------------------
    // Sub-systems shared with the UI layer
    // -----------------------------------------------------------------

    public MovementMode Movement { get; set; }

    // -----------------------------------------------------------------
    // Setup
    // -----------------------------------------------------------------

    private Battle(GameState game, BattleSetup setup, Arena arena, CollisionWorld world, IReadOnlyList<RecordId> enemies)
    {
        // The constructor is private, so battles can be built only by members of this class.
        Game = game;
        Setup = setup;
        Arena = arena;
        World = world;
        Enemies = enemies;
        Grid = new ArenaGrid();
        CanFlee = setup.CanFlee;
        // Both the log and the floating numbers route their cues through Cue, so they reach Host
        // the same way.
        Lines.Cue = Cue;
        Numbers.Cue = Cue;
    }



    /// <summary>Queue one presentation event, Host permitting.</summary>
    internal void Cue(CombatCue cue) => Host?.Cue(cue);

    internal void Write(string line) => Lines.Show(line);

    /// <summary>Asks for the pause prompt. During a turn the prompt opens from
    /// the turn itself; any other moment resumes where it stood.</summary>
    public bool Pause()
    {
        // Refuses while fading, after the end, when already paused, or while a menu or aura is up.
        if (Fade.Fading || Over || State is CombatState.Pause or CombatState.PauseRequested
            || Menu is not null || Aura is not null) return false;
        if (State is CombatState.Turn or CombatState.TargetAttack or CombatState.TargetSpell
            or CombatState.PlaceArea or CombatState.TargetThrown or CombatState.TroubadourPrompt)
        {
            // A targeting or placing state first falls back to the plain turn: the camera returns
            // to the current combatant, any pending aim turn is dropped and every aim refocuses on
            // it.
            if (State != CombatState.Turn)
            {
                CameraOwner = Current;
                _aimTurn = null;
                if (Current is { } current) FocusOn(current);
                State = CombatState.Turn;
            }
            State = CombatState.Pause;
            // Unpause resumes at the root of the turn rather than partway through targeting.
            NextState = CombatState.Turn;
        }
        else
        {
            // Any other state is kept so that Unpause can return to exactly that state.
            _paused = State;
            State = CombatState.PauseRequested;
        }
        // Restarting the idle count makes the BattlePaused cue wait the full delay each time.
        _idle = 0;
        return true;
    }

    public void Unpause(bool flee)
    {
        // Flight is offered only from a turn pause and only when fleeing is allowed; a requested
        // pause ignores the flee flag.
        if (State == CombatState.Pause && flee && CanFlee) EndAs(BattleOutcome.Fled, CombatState.LeaveFled);
        else if (State == CombatState.Pause) State = NextState;
        else if (State == CombatState.PauseRequested) State = _paused;
    }

    // -----------------------------------------------------------------
    // Simulation
    // -----------------------------------------------------------------

    /// <summary>
    /// One combat tick. Returns whether the battle ran on, paused or ended.
    /// </summary>
    public BattleStep Tick(ZoneEngine arena, bool skyDrawn, Func<Combatant, IActorMotion> motion, Func<PlayerInput> readInput = null, ISpellFxHost fx = null)
    {
        // While the log holds, input and Step are skipped, but bodies, camera, effects and fade
        // still advance.
        bool held = Lines.StepHold();

        // With no input reader, a default PlayerInput is passed, so nothing moves.
        if (!Fade.Fading && !held)
        {
            switch (State)
            {
                case CombatState.Turn:
                    InputTurn(readInput?.Invoke() ?? default);
                    break;
                case CombatState.TargetThrown:
                    MoveAimCursor(readInput?.Invoke() ?? default);
                    break;
                case CombatState.PlaceArea:
                    MoveArea(readInput?.Invoke() ?? default);
                    break;
                case CombatState.Facing:
                    // During Facing the heading is snapped to the facing each tick while the turn
                    // is flagged.
                    if (_turning && Current is { } turning)
                        turning.Body.Heading = turning.Facing;
                    break;
            }
        }
        // In attack or spell targeting, the current body turns toward the pending aim each tick,
        // and the aim is cleared once TurnToward reports it has arrived.
        if (State is CombatState.TargetAttack or CombatState.TargetSpell
            && _aimTurn is { } want && Current is { } turnable
            && turnable.Body.TurnToward(want))
            _aimTurn = null;
        // Music is held for as long as the fade runs.
        arena.Audio.HoldMusic = Fade.Fading;
        arena.Listen();
        var keys = arena.Keys;
        // Crowd returns a projection of _crowd in the same order, so index i names the same
        // combatant in both lists.
        var crowd = Crowd();
        for (var i = 0; i < crowd.Count; i++)
        {
            var combatant = _crowd[i];
            // The position is taken before stepping, so Crowd.Push receives where the body started
            // this tick.
            var cell = combatant.Body.Sphere.Position;
            combatant.Body.Movement = Movement;
            // Freed bodies only settle and push; they skip weapon sounds, motion, strikes and cast
            // starts.
            if (combatant.Freed)
            {
                combatant.Body.Step(World, IActorMotion.Still);
                DRADALIA.Core.Movement.Crowd.Push(crowd, i, cell);
                continue;
            }
            // Weapon sounds apply only when the equipped weapon has a model.
            combatant.Audio.Weapon = WeaponOf(combatant) is { Model: not null } weapon ? weapon.Sounds : null;
            var reported = motion(combatant);
            // A null motion means standing still, and nothing is sounded.
            var walking = reported is null
                ? IActorMotion.Still
                : keys.Sounding(reported, combatant.Audio, combatant.Sounds, combatant.Body.Sphere);
            // A fallen body, or a held pose with no pending body or audio request, steps still;
            // strikes and AfterBodies still see the reported walk.
            var midCaged = combatant.Fallen
                || (combatant.PoseHeld && combatant.Body.Request == 0 && combatant.Audio.Request == 0);
            // Strikes are read before the body steps.
            var strikes = AtStrike(combatant, walking);
            combatant.Body.Pace = State == CombatState.Turn && ReferenceEquals(combatant, Current) && !combatant.Controlled
                ? Pace : 1;
            combatant.Body.Step(World, midCaged ? IActorMotion.Still : walking);
            DRADALIA.Core.Movement.Crowd.Push(crowd, i, cell);
            AfterBodies(combatant, walking, strikes);
            // A cast that has not started is advanced only on its caster's iteration, and gets
            // null when that caster reported no motion.
            if (_cast is { Started: false } cast && ReferenceEquals(cast.Caster, combatant))
                StepCastStart(cast, reported is null ? null : walking);
        }
        CombatCamera.Step(this);
        arena.StepSounds(Camera.Aim);
        arena.StepWeather(skyDrawn, arena.Precipitation, FogLifted);
        if (!held) Step();
        CheckShadowMerge();
        StepMarks();
        foreach (var combatant in Combatants) combatant.Tint.Step();
        Fx.Tick(fx);
        Numbers.Tick();
        Fade.Step();
        Gui.Tick(this);
        // An ended battle takes precedence over a pause.
        return Over ? new BattleStep.Ended(Outcome)
            : PauseDue ? new BattleStep.Paused(PausedFromTurn, PausedFromTurn && CanFlee)
            : BattleStep.Ran;
    }


    /// <summary>Counts the fading bodies down, then rebuilds the crowd from
    /// them and the bodies still held, in slot order.</summary>
    private List<CrowdMember?> Crowd()
    {
        // A CombatantGone cue fires on the tick a countdown reaches zero.
        foreach (var fading in _fading)
            if (--fading.Fading == 0) Cue(new CombatantGone(fading, fading.Gone));
        // Removal happens after the loop because a list cannot be changed during foreach.
        _fading.RemoveAll(c => c.Fading == 0);
        _crowd.Clear();
        // Fading bodies and held combatants are merged and sorted by slot, so the crowd order is
        // stable from tick to tick.
        _crowd.AddRange(_fading.Concat(Combatants.Where(c => !c.Freed)).OrderBy(c => c.Slot));
        // Every entry is non-null; the third member is left null.
        return _crowd.Select(c => (CrowdMember?)new CrowdMember(c.Body.Sphere, c.Body.Scale, null)).ToList();
    }

    private void Step()
    {
        switch (State)
        {
            case CombatState.Intro:
                if (Fade.Fading) return;
                // The intro ends only once the fade finishes, then hands the first move to the AI
                // or the player according to Current.
                State = Current is { Controlled: true } ? CombatState.AI : CombatState.Turn;
                break;
            case CombatState.AI when Current is { } foe:
                StepAI(foe);
                break;
            // With no current combatant, the AI state waits.
            case CombatState.AI:
                break;
            case CombatState.Moving: StepMoving(); break;
            case CombatState.Rest or CombatState.Perform: StepRest(); break;
            case CombatState.MenuSpells or CombatState.MenuItems: StepMenu(); break;
            case CombatState.Facing: StepFacing(); break;
            case CombatState.Action: StepAction(); break;
            case CombatState.Cast: StepFlight(); break;
            case CombatState.Result: StepResult(); break;
            // Victory and Defeat both wait out the fade before resolving.
            case CombatState.Victory:
                if (Fade.Fading) return;
                StepVictory();
                break;
            case CombatState.Defeat:
                if (Fade.Fading) return;
                StepDefeat();
                break;
            case CombatState.DefeatWait:
                StepDefeatWait();
                break;
            case CombatState.Pause or CombatState.PauseRequested:
                // Equality fires the cue once; later paused ticks keep counting past it.
                if (++_idle == Cadence.Frames(PauseFrames))
                    Cue(new BattlePaused(PausedFromTurn, PausedFromTurn && CanFlee));
                break;
            case CombatState.ShadowMerge:
                StepShadowMerge();
                break;
            case CombatState.ShadowVanish:
                StepShadowVanish();
                break;
            case CombatState.ShadowVanishLeave:
                if (Fade.Fading) return;
                StepShadowVanishLeave();
                break;
            case CombatState.EndTurn when Current is { } spent:
                EndTurn(spent);
                break;
            // EndTurn waits while no combatant is current.
            case CombatState.EndTurn: break;
        }
    }

    public BattleOutcome Outcome { get; private set; }

    // -----------------------------------------------------------------
    // Resolution
    // -----------------------------------------------------------------

    private void EndAs(BattleOutcome outcome, CombatState state)
    {
        // Outcome is set before the state changes, so anything reading Over already sees the
        // result, and the cue goes out last.
        Outcome = outcome;
        State = state;
        Cue(new BattleEnded(outcome));
    }

    public BattleSpoils Spoils { get; private set; }

    /// <summary>The encounter rule for this battle's encounter flag.</summary>
    public EncounterRule Rule => _rules.Encounter(Setup.EncounterFlag);

    /// <summary>A non-lethal encounter spares the party on defeat.</summary>
    public bool NonLethal => Rule is { } rule && rule.NonLethal;

    // -----------------------------------------------------------------
    // Battle action script
    // -----------------------------------------------------------------

    /// <summary>A non-lethal defeat waits a while before the defeat fade.</summary>
    private void Lose()
    {
        // A non-lethal loss waits in DefeatWait with a fresh counter; a lethal one fades to defeat
        // at once.
        if (NonLethal)
        {
            State = CombatState.DefeatWait;
            _defeatWait = 0;
        }
        else EnterDefeat();
    }

    private void EnterDefeat()
    {
        State = CombatState.Defeat;
        // Step's Defeat case waits for this fade before StepDefeat runs.
        Fade.Out(FadeOutPerTick);
    }

    private void StepDefeatWait()
    {
        // After SparedFrames of waiting, the non-lethal loss goes through the same defeat fade.
        if (++_defeatWait >= Cadence.Frames(SparedFrames)) EnterDefeat();
    }

    private void StepVictory()
    {
        if (Setup.Party is { } party)
        {
            // A party counts as beaten only if its gate is absent or holds and the encounter flag
            // is not yet set; this is checked before the next line sets that flag, so only a first
            // win counts.
            if ((Setup.PartyGate is null || Game.Flags.Holds(Setup.PartyGate))
                && (Setup.EncounterFlag is not { } done || !Game.Flags.IsSet(done)))
                RememberBeaten(party);
            if (Setup.EncounterFlag is { } flag) Game.Flags.TrySet(flag, true);
        }
        SetKillFlags();
        Game.Party.Gold = (uint)(Game.Party.Gold + GoldPool);
        // The spread copies Levelled into a new collection for the spoils.
        Spoils = new BattleSpoils(GoldPool, ExperiencePool, Loot, [.. Levelled]);
        EndAs(BattleOutcome.Won, CombatState.Leave);
    }

    private void StepDefeat()
    {
        // A non-lethal fight records defeat, then the party wakes next morning.
        if (NonLethal)
        {
            // A spared defeat sets the encounter flag and remembers the party regardless of gate
            // or earlier flag.
            if (Setup.EncounterFlag is { } flag) Game.Flags.TrySet(flag, true);
            if (Setup.Party is { } party) RememberBeaten(party);
            Game.WakeNextMorning();
            EndAs(BattleOutcome.Spared, CombatState.Leave);
        }
        else
        {
            // Heal the leader before the script takes over.
            if (Game.Party.Slots[0] is { } leader) leader.Heal(leader.MaxHp - leader.Hp);
            EndAs(BattleOutcome.Lost, CombatState.LeaveToScript);
        }
    }

    /// <summary>Records that the player beat this party, once.</summary>
    private void RememberBeaten(RecordId party)
    {
        // Find guards Remember, so repeated calls store one memory.
        var memory = new Memory(party, MemoryKind.Beaten);
        if (Game.Memory.Find(memory) is null) Game.Memory.Remember(memory);
    }

    /// <summary>The battle ends: the encounter's end rule applies and the
    /// battle effects are cleared.</summary>
    public void Leave()
    {
        // The end rule applies only when the encounter rule has an End entry.
        if (Rule?.End is { } slot)
        {
            // Changes current strength by the raw base minus the current value; with a raw 40 and
            // a current 25, it adds 15 and lands on 40.
            if (slot.RestoresStrength && Game.Party.Slots[0] is { } hero)
                hero.Stats.ChangeCurrent(Stat.Strength, hero.Stats.RawBase(Stat.Strength) - hero.Stats.Current(Stat.Strength));
            if (slot.Flag is { } flag) Game.Flags.TrySet(flag, true);
            if (slot.Healed is { } id && Game.Party.Get(id) is { } healed)
                healed.Heal(healed.MaxHp - healed.Hp);
        }
        // Effects are freed and every combatant's battle effects are ended before the dead are
        // handled.
        Fx.Free();
        foreach (var combatant in Combatants) combatant.Sheet.EndBattleEffects(this);
        Game.BringOutYourDead();
    }

    /// <summary>
    /// Every living enemy falls where it stands and no reserve is left to summon.
    /// </summary>
    public void Rout()
    {
        // The query is made into a list first, so every enemy that qualified at the start is
        // felled even as Fell changes their state.
        foreach (var enemy in Combatants.Where(c => c.Hostile && !c.Sheet.IsDead && !c.Freed).ToList())
            Fell(enemy);
        // Setting the index to the roster count makes ReservesLeft false.
        NextReserve = Enemies.Count;
    }

    /// <summary>Debug aid: routs the field and ends the current foe's turn.</summary>
    public bool ForceWin()
    {
        // Allowed only during a player turn with no fade and no shadow fight; the current
        // combatant is then ended through the normal EndTurn.
        if (State != CombatState.Turn || Fade.Fading || Current is not { Controlled: false } corpse
            || Shadow is not null) return false;
        Rout();
        EndTurn(corpse);
        return true;
    }

    /// <summary>Debug aid: the party falls where it stands.</summary>
    public void Collapse()
    {
        foreach (var member in Combatants.Where(c => !c.Hostile && !c.Sheet.IsDead && !c.Freed).ToList())
            Fell(member);
    }

    /// <summary>
    /// Damages the combatant until it is dead, then plays its death and frees its body.
    /// </summary>
    private void Fell(Combatant c)
    {
        while (!c.Sheet.IsDead) c.Sheet.TakeDamage(c.Sheet.Hp, c);
        // Reached once the loop above has dealt the sheet's current Hp as damage until IsDead
        // holds.
        Death(c);
        FreeBody(c);
    }

    private MagicRules Magic => Game.Rules.Magic;

    // -----------------------------------------------------------------
    // Magic effects
    // -----------------------------------------------------------------

    public int WeatherClass => _weatherHolds > 0 ? _heldWeatherClass : _weatherClassSet ?? (int)Game.Weather.Kind;
    /// <summary>
    /// Like WeatherClass, this reads the held class only while at least one hold is active; fog
    /// counts as lifted when that class is 0.
    /// </summary>
    public bool FogLifted => _weatherHolds > 0 && _heldWeatherClass == 0;
    public (bool Moon, bool Sun) PhasesShown { get; private set; }
    public (Combatant Target, int Level)? AuraShown { get; private set; }
    IEnumerable<Combatant> IMagicHost.Combatants => Combatants;

    public PartOfDay PartOfDay => _heldPartOfDay ?? Game.Weather.PartOfDay ?? Game.Clock.Date.PartOfDay;

    /// <summary>
    /// A held part of day overrides the weather's and the clock's until it is released.
    /// </summary>
    void IMagicHost.HoldPartOfDay(PartOfDay partOfDay) => _heldPartOfDay = partOfDay;
    void IMagicHost.ReleasePartOfDay() => _heldPartOfDay = null;
    int IMagicHost.MoonPhase => GameClock.MoonPhase(Game.Clock.Time).Phase;

    void IMagicHost.HoldWeatherClass(int weatherClass)
    {
        // Holds are counted, but only the latest class is kept; holding 2 then 5 shows 5 until
        // both are released.
        _weatherHolds++;
        _heldWeatherClass = weatherClass;
    }

    void IMagicHost.ReleaseWeatherClass(bool held, int? atEnd)
    {
        // The count is lowered only for a held release and never drops below zero. atEnd replaces
        // the fallback class at once, but it shows only when no holds remain; hold 3, then release
        // with held true and atEnd 1, and WeatherClass reads 1 instead of the game weather.
        if (held && _weatherHolds > 0) _weatherHolds--;
        if (atEnd is { } realWeather) _weatherClassSet = realWeather;
    }

    public int TroubadourBonus { get; internal set; }
    /// <summary>
    /// True while the next roster index is still below the encounter count.
    /// </summary>
    bool IMagicHost.ReservesLeft => NextReserve < Enemies.Count;

    /// <summary>
    /// Matches by sheet reference and yields null when no combatant uses that sheet.
    /// </summary>
    Combatant IMagicHost.CombatantOf(Character sheet) =>
        Combatants.FirstOrDefault(c => ReferenceEquals(c.Sheet, sheet));

    bool IMagicHost.Flee(Combatant combatant)
    {
        // When fleeing is barred, the spell fails and the combatant stays.
        if (!CanFlee) return false;
        Leave(combatant);
        return true;
    }

    /// <summary>
    /// Teleports the caster to the placed point, or else to its aim centre;
    /// while teleports are deferred the point is only remembered.
    /// </summary>
    bool IMagicHost.Teleport(Combatant caster)
    {
        // _placed is set only for the length of Cast, so only a teleport inside a placed cast uses
        // the placed point.
        var to = _placed ?? AimCentre(caster);
        if (!TeleportLands(caster, to)) return false;
        // While teleports are deferred, the landing point is only stored; the body does not move.
        if (_deferTeleport) _teleportTo = to;
        else MoveTo(caster, to);
        return true;
    }

    private void MoveTo(Combatant caster, Vector2 point)
    {
        // The cell changes for every caster, but the body's field is cleared only for one that is
        // alive, present and not freed.
        caster.Cell = point;
        if (!caster.Sheet.IsDead && !caster.Gone && !caster.Freed)
            caster.Body.Field = null;
        var body = caster.Body;
        // The cell is offset by the scaled radius on both ground axes and keeps the current
        // height; cell (4, 6) with radius 0.5 targets Origin + (4.5, y, 6.5).
        var target = Origin + new Vector3(point.X + body.ScaledRadius, body.Sphere.Position.Y, point.Y + body.ScaledRadius);
        body.Sphere.Position = DRADALIA.Core.Movement.Body.SetDown(World, target, body.Sphere.Radius, Game.Random.Combat).At;
        // Velocity is zeroed and the body stopped, so no leftover motion carries it off the new
        // spot.
        body.Sphere.Velocity = Vector3.Zero;
        body.Stop();
    }

    /// <summary>A shadow fight bars teleporting and healing.</summary>
    public bool TeleportBarred => Shadow is not null;
    public bool HealingBarred => Shadow is not null;

    /// <summary>Sense Aura's window into the battle's markers.</summary>
    void IMagicHost.SenseAura(Combatant target, int level)
    {
        // The aura is recorded before the markers show it.
        AuraShown = (target, level);
        ShowAura(target, level);
    }


    void IMagicHost.RevealPhase(bool sun)
    {
        // The with-expression keeps the other flag; phases are only ever switched on here.
        if (sun) PhasesShown = PhasesShown with { Sun = true };
        else PhasesShown = PhasesShown with { Moon = true };
    }

    void IMagicHost.Log(string line) => Write(line);

    public IReadOnlyList<CastOutcome> Cast(Combatant caster, SpellSource source, IReadOnlyList<Combatant> targets, Vector2? placed = null)
    {
        // The placed point is visible to every CastAt in the loop and cleared afterwards.
        _placed = placed;
        var outcomes = new List<CastOutcome>();
        // usable and margin are shared by reference across all targets, starting at false and -1,
        // so each target sees what earlier ones left.
        var usable = false;
        var margin = -1;
        foreach (var target in targets) outcomes.Add(CastAt(caster, source, target, ref usable, ref margin));
        _placed = null;
        return outcomes;
    }

    /// <summary>Fires a weapon's enchanted spell after a connecting strike,
    /// carrying the attacker's cast margin once it has acted.
    /// </summary>
    public CastOutcome Strike(Combatant attacker, Combatant target)
    {
        // Returns null unless the weapon carries an enchantment, its spell resolves, and that
        // spell may target this combatant.
        if (attacker.Sheet.Equipment.Weapon is not { Item.Bonuses.Enchantment: { } enchantment } weapon
            || Magic.Spell(enchantment.Spell) is not { } spell
            || !Casting.CanTarget(attacker, spell, target)) return null;
        // A combatant that has acted seeds the cast with its stored margin; otherwise the margin
        // starts at -1.
        var absorbed = attacker.Flags.HasFlag(CombatantFlags.Acted);
        var margin = absorbed ? attacker.CastMargin : -1;
        // The proc is cast at the enchantment's level, using the weapon as its source.
        var outcome = CastAt(attacker, new(spell, null, weapon, enchantment.Level) { Proc = true }, target, ref absorbed, ref margin);
        // The margin CastAt left is stored back for the attacker's later casts.
        attacker.CastMargin = margin;
        return outcome;
    }
}
