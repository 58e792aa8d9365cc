/*
 * Runs an enemy combatant's turn in battle: StepAI picks a goal cell or a flight, plans a grid
 * path, walks it within the turn's reach, closes in on a target, and finally settles weapon,
 * targets and facing, or rests. A walk is handed to the body and then polled each tick by
 * StepMoving, which counts down a stuck budget and, once the body stops, returns to the state
 * saved in NextState or ends the turn. Grid occupancy is shared state: a mover vacates its cells
 * before asking what is free and occupies its final cells afterwards. CanAttack, Reaches and
 * HasSight decide whether an action may land, from side, reach and line of sight.
 */
using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

public sealed partial class Battle : IMagicHost
{
    /// <summary>
    /// Message number handed to Line when SwapWeapon announces a weapon change.
    /// </summary>
    private const int ChangesWeaponsLine = 136;

    /// <summary>Ticks without progress before a combatant gives up.</summary>
    public const int StuckTicks = 240;

    /// <summary>A tick counts toward stuck unless this much moved since the last.</summary>
    private const int StuckMove = 3;

    /// <summary>
    /// Ticks EnterRest puts on the clock; StepRest ends the turn when they run out.
    /// </summary>
    public const int RestTicks = 120;
    /// <summary>How far past touching a target can stand and still be closed in on.</summary>
    private const float ApproachReach = 2.25f;
    /// <summary>
    /// Counts down from RestTicks while State is Rest.
    /// </summary>
    private int _rest;

    /// <summary>
    /// Body position at the last StepMoving tick, compared with the next one to judge progress.
    /// </summary>
    private Vector3 _walkedFrom;

    private const int KilledLine = 80;
    private const int CheatsDeathLine = 252;
    public const int HitRequest = 7;
    public const int DodgeRequest = 8;
    public const int DeathRequest = 9;
    public const int HelpedRequest = 10;
    public const int SwingTicks = 30;
    public const int ResultTicks = 60;
    public const float PullBackDistance = 5f;
    public const float AimStep = 0.8f;
    public const float AimPick = 1f;
    private static readonly int[] KeptRequests = [Body.Idle, Body.Walk, Body.Run, Body.Sneak];
    private int _actionTimer;
    /// <summary>
    /// Set when FaceCombatant hands the turn to facing, and when a finished walk returns to the AI
    /// state.
    /// </summary>
    private bool _turning;
    private Vector2? _aimTurn;
    public const int FirstAttackRequest = 12;
    public const int LastAttackRequest = 18;
    public const int ShotRequest = 14;
    public const int SlotCount = 14;
    public const int OnField = 4;
    public const int MaxEnemies = 12;
    private CombatState _paused;
    public const int PauseFrames = 2;
    private int _idle;
    public const int SparedLine = 116;
    public const int SparedFrames = 120;
    private int _defeatWait;
    private const int CastsLine = 108;
    private const int CastOnLine = 112;
    private const int ResistsLine = 104;
    private const int FailsToCastLine = 100;
    private const int MissingComponentLine = 92;
    private const int NotEnoughStaminaLine = 96;
    private const int UnavailableLine = 88;
    private const int DispelFailsLine = 228;
    private const int BanishedLine = 232;
    private const int FleesLine = 120;
    private PartOfDay? _heldPartOfDay;
    private int _weatherHolds;
    private int _heldWeatherClass;
    private int? _weatherClassSet;
    private Vector2? _placed;
    private const int ReinforcementsFleeLine = 236;
    private const float FleePointNear = 1.5f;
    private const float FleePointReach = 2.25f;
    public const int FadeTicks = 120;
    public const int FadeShownTicks = 60;
    public const int SpawnSets = 5;
    private bool _reinforcementsFled;
    public static readonly Vector3 ZonePoint;
    /// <summary>
    /// One sixtieth per tick.
    /// </summary>
    public const float FadePerTick = 0.016666668f;
    private const float BodyHeight = 1f;
    /// <summary>
    /// Eight unit facings, 45 degrees apart, starting at (0,-1) and turning towards +x; WalkPath
    /// and FaceStep index them with ArenaGrid.DirectionTo.
    /// </summary>
    public static readonly IReadOnlyList<Vector2> Directions = [new(0, -1), Vector2.Normalize(new(1, -1)), new(1, 0), Vector2.Normalize(new(1, 1)), new(0, 1), Vector2.Normalize(new(-1, 1)), new(-1, 0), Vector2.Normalize(new(-1, -1))];
    public const int AmbushByte = 2;
    public const int NoAmbushRoll = 2;
    public const int MaxFleePoints = 8;
    public const int BeginsAction = 0;
    private static readonly EntityBody NoBody = new(default, PlayerMotion.Radius, 1f, 1f);
    public const int VortexLine = 128;
    public const int DissipatesLine = 240;
    public const int VanishFrames = 60;
    public static readonly RecordId FlaskScene;
    public const float FlaskMuzzle = 4f;
    public const float FlaskSpin = 8f;
    public const float FlaskReach = 400f;
    public const uint CorrosionTicks = 648000u;
    public const int ThrowRequest = 15;
    private const int HealsLine = 16;
    private const int GainsLine = 20;
    private const int GainsOneLine = 24;
    private const int HealingFailsLine = 28;
    private const int PotionOnLine = 60;
    private const int PotionAppliedLine = 64;
    private const int PotionFailsLine = 68;
    private const int FullStaminaLine = 72;
    private const int ThrowMissesLine = 76;
    private const int PerformingLine = 192;
    private const int TooWeakLine = 196;
    private const int FailsToPerformLine = 200;
    private const int PerformsLine = 204;
    private Combatant? _blastTarget;
    private int? _blastTaken;
    public const int HealingBarredLine = 437;
    public const int CastRequest = 5;
    public const float AreaStep = 0.8f;
    public const float SightAboveFloor = 2f;
    private const int SpellRequirementLine = 224;
    public const int CastMessagesLine = 258;
    private SpellFx? _fx;
    public const int SpellReleaseTicks = 120;
    private CastUnderway? _cast;
    private bool _deferTeleport;
    private Vector2? _teleportTo;
    private const int AvoidsLine = 32;
    private const int AttacksLine = 36;
    private const int LosesLine = 48;
    private const int LosesOneLine = 52;
    private const int CriticalLine = 44;
    private const int MissesLine = 56;
    public const int LeastChance = 5;
    public static readonly IReadOnlyList<byte> StrengthTiers = []; // the ROM's table isn't known: no tier adds dice
    /// <summary>
    /// Range starts at FirstAttackRequest and takes 18 - 12 + 1 = 7 values, so requests 12 through
    /// 18 inclusive.
    /// </summary>
    public static readonly IReadOnlyList<int> AttackRequests = [.. Enumerable.Range(FirstAttackRequest, LastAttackRequest - FirstAttackRequest + 1)];
    public const int OtherAttackRequest = 18;
    public const int JoinsTheBattle = 124;
    public const int KeepsPerforming = 208;
    public const int Victorious = 8;
    public const int PartyIncapacitated = 212;
    public const float FadeOutPerTick = 0.016666668f;
    private bool _orbiting;

    internal Vector2 AiAreaCentre { get; set; }

    /// <summary>
    /// Ticks left before a walk is abandoned; StartWalk sets it to StuckTicks and StepMoving counts
    /// it down.
    /// </summary>
    public int Stuck { get; private set; }

    /// <summary>
    /// The AI's planned cells, or none when the stored length is 0 or 144 and up.
    /// </summary>
    public IReadOnlyList<(int, int)> PathOf(EnemyAI ai)
        => ai.PathLength is > 0 and < 144
            ? _path[..ai.PathLength]
            : Array.Empty<(int, int)>();

    public int Danger { get; internal set; }

    /// <summary>
    /// Cell coordinates cut to a byte each, the form the grid, the path and the planner work in; a
    /// cell of 256 becomes 0.
    /// </summary>
    private static (int x, int z) Cell8(Combatant c)
        => (ArenaGrid.CellOf(c.Cell.X) & 0xFF, ArenaGrid.CellOf(c.Cell.Y) & 0xFF);

    /// <summary>
    /// Order matters: a goal already reached acts at once, a failed plan lets Act approach or flee
    /// directly, and only a planned path reaches WalkPath because the || chain stops at the first
    /// true. When WalkPath takes no step, the combatant closes in or acts, or, fleeing, takes a
    /// flee step or advances its flight.
    /// </summary>
    internal void StepAI(Combatant c)
    {
        var ai = c.Ai;
        // No routine to run, so the turn passes.
        if (ai == null) { EndTurn(c); return; }
        c.SyncFromBody(this);
        c.SaveStartPosition();

        int tx, tz;
        bool arrived;
        if (!ai.IsFleeing) arrived = ChooseGoal(ai, out tx, out tz);
        else
        {
            // FleeAdvance later treats ending within one cell of this point as having got nowhere.
            FleeOrigin = c.Cell;
            arrived = BeginFleeWalk(ai, out tx, out tz);
        }
        if (arrived || Act(ai, tx, tz) || WalkPath(ai)) return;

        if (!ai.IsFleeing)
        {
            if (!ApproachTarget(ai)) Execute(ai);
            return;
        }
        if (FleeStep(ai)) return;
        FleeAdvance(ai);
        // Leave may have taken the combatant off the field, leaving nothing to act.
        if (c.Gone) return;
        Execute(ai);
    }

    /// <summary>
    /// Already standing where they wanted to be: act at once and report it handled.
    /// </summary>
    private bool ChooseGoal(EnemyAI ai, out int x, out int z)
    {
        // A goal equal to the current byte cell means no walk is needed.
        var (fx, fz) = Cell8(ai.Combatant);
        (x, z) = RunStyle(ai);
        if (fx != x || fz != z) return false;
        Execute(ai);
        return true;
    }

    private bool Act(EnemyAI ai, int tx, int tz)
    {
        // A planned path returns false so that StepAI goes on to WalkPath.
        if (PlanPath(ai, tx, tz)) return false;
        // No path: approach or act directly, or, fleeing, step or advance the flight; either way
        // the move is handled.
        if (!ai.IsFleeing) { if (!ApproachTarget(ai)) Execute(ai); }
        else if (!FleeStep(ai)) FleeAdvance(ai);
        return true;
    }

    private bool PlanPath(EnemyAI ai, int tx, int tz)
    {
        var from = ai.Combatant;
        var start = Cell8(from);

        // Every living occupant blocks the cells its footprint sits on.
        var blocked8 = Combatants
            .Where(b => !b.Sheet.IsDead && !b.Gone)
            .Select(b => (x: Cell8(b).x, z: Cell8(b).z, b.Footprint)).ToList();
        // FindPath fills _path and returns its length, stored as a byte; Grid.Diagonal or more
        // marks no path.
        ai.PathLength = (byte)Grid.FindPath(start.x, start.z, tx, tz,
            from.Footprint, _path, blocked8);
        if (ai.PathLength >= Grid.Diagonal) return false;
        // Walking restarts at the first cell of the fresh path.
        ai.PathPlace = 0;
        SmoothPathRoundShadow(ai);
        return true;
    }

    /// <summary>
    /// Walks the planned path, stopping short of blocked or steep cells and at the edge
    /// of the turn's reach. Reports whether it walked; otherwise faces the next step.
    /// </summary>
    private bool WalkPath(EnemyAI ai)
    {
        var c = ai.Combatant;
        // A freed combatant takes no step, so StepAI falls through to approaching or fleeing.
        if (c.Freed) return false;
        var body = c.Body;
        bool walked = false, clipped = false;
        var (fx, fz) = Cell8(c);
        var footprint = c.Footprint;

        // The logical position says "occupied", so every question about this
        // combatant below asks the world what it would answer with us gone.
        Grid.Vacate(fx, fz, footprint);
        // PathPlace is read as a signed byte here and in FaceStep.
        while ((sbyte)ai.PathPlace < ai.PathLength)
        {
            var (tx, tz) = _path[(sbyte)ai.PathPlace];
            // A step into an occupied cell is cut back along the straight line by WalkIsClear; if
            // not even one cell opens, the walk stops.
            if (!Grid.IsFree(tx, tz, footprint))      { clipped = true;
                (var moved, tx, tz) = WalkIsClear(fx, fz, tx, tz, footprint);
                if (!moved) break; }
            // The same for a step too steep from the current cell.
            if (!Grid.IsGentle(fx, fz, tx, tz))       { clipped = true;
                (var moved, tx, tz) = WalkIsClear(fx, fz, tx, tz, footprint);
                if (!moved) break; }
            // Reach is measured from where the turn began, not from the current cell, so the whole
            // turn's walk stays within Radius.
            var (lcx, lcz) = (ArenaGrid.CellOf(c.TurnStart.X) & 0xFF, ArenaGrid.CellOf(c.TurnStart.Y) & 0xFF);
            int reach = ArenaGrid.Distance(lcx, lcz, tx, tz) & 0xFF;
            // Past the radius, the step is cut where it leaves the circle round the turn's start
            // and rounded half away from zero to a byte cell; a step that misses the circle ends
            // the walk.
            if (c.Radius < reach)                     { clipped = true;
                var clip = ClipToCircle(c.TurnStart, c.Radius,
                    new Vector2(fx, fz), new Vector2(tx, tz));
                if (clip == null) break; (tx, tz) = ((byte)Rounding.HalfAwayToByte(clip.Value.X), (byte)Rounding.HalfAwayToByte(clip.Value.Y)); }
            int dir = ArenaGrid.DirectionTo(fx, fz, tx, tz);
            c.Facing = Directions[dir];
            c.Direction = dir;
            walked = true;
            fx = tx; fz = tz;
            // Waypoints are queued in world space, arena Origin plus cell, on the ground plane
            // only.
            body.Queue(new Vector2((Origin.X + tx), (Origin.Z + tz)), body.ScaledRadius);
            // Loud steps when this step lands three or more from the turn's start, quiet below.
            c.Flags = reach >= 3 ? c.Flags | CombatantFlags.LoudSteps : c.Flags & ~CombatantFlags.LoudSteps;
            ai.PathPlace++;
            // Any clipped step ends the walk, even with path left.
            if ((sbyte)ai.PathPlace >= ai.PathLength || clipped) break;
        }

        // Re-occupied at the last accepted cell, or at the start cell when no step was taken, so
        // the grid holds the combatant again.
        Grid.Occupy(fx, fz, footprint);
        if (walked)
        {
            // The logical cell jumps to the walk's end now; the body catches up over later ticks
            // in StepMoving.
            c.Cell = new Vector2(fx, fz);
            StartWalk(c);
            return true;
        }
        FaceStep(ai);
        return false;
    }

    /// <summary>
    /// Set when the walk is handed to the body: the wanted state, the stuck budget,
    /// and where progress is judged from.
    /// </summary>
    private void StartWalk(Combatant c)
    {
        // The state being left is saved so StepMoving can return to it when the body stops.
        NextState = State;
        State = CombatState.Moving;
        Stuck = StuckTicks;
        _walkedFrom = c.Body.Sphere.Position;
    }

    /// <summary>Nothing forward to walk, so face what's there before acting on it.</summary>
    private void FaceStep(EnemyAI ai)
    {
        var c = ai.Combatant;
        var (fx, fz) = Cell8(c);
        // The next unwalked cell; a negative place is clamped to the first cell.
        var (tx, tz) = _path[Math.Max(0, (int)(sbyte)ai.PathPlace)];
        int dir = ArenaGrid.DirectionTo(fx, fz, tx, tz);
        c.Facing = Directions[dir];
        c.Direction = dir;
    }

    /// <summary>
    /// Steps along the line from (x0,z0) to (tx,tz) and stops at the first cell that is
    /// steep or occupied, naming the last cell reached. <c>moved</c> is false when even
    /// the first cell is closed.
    /// </summary>
    internal (bool moved, int px, int pz) WalkIsClear(int x0, int z0, int tx, int tz, int footprint)
    {
        // The start is cut to a byte cell; the target is used as given.
        x0 &= 0xFF; z0 &= 0xFF;
        int dx = tx - x0, dz = tz - z0;
        // Spans and the running error are kept as 16-bit values.
        short adx = (short)Math.Abs(dx), adz = (short)Math.Abs(dz);
        int sx = Math.Sign(dx), sz = Math.Sign(dz);
        int px = x0, pz = z0;

        // Steps along the longer axis one cell at a time: r starts at half the long span, gains
        // the short span each step, and the short axis advances when r reaches the long span. From
        // (0,0) to (4,2): r=2, and the cells visited are (1,1), (2,1), (3,2), (4,2).
        if (adx >= adz)
        {
            if (adx > 0)
            {
                int r = adx >> 1, x = x0, z = z0, nx = x0 + sx, nz = z0 + sz;
                for (int i = 1; i <= adx; i++)
                {
                    r = (short)(r + adz);
                    pz = z;
                    if (r >= adx) { r = (short)(r - adx); pz = nz; nz += sz; }
                    px = nx;
                    // Each cell must be gently reachable from the previous one and free for the
                    // whole footprint; on the first failure, moved is true only if an earlier step
                    // had already advanced x.
                    if (!Grid.IsGentle(x, z, px, pz) || !Grid.IsFree(px & 0xFF, pz & 0xFF, footprint))
                        return (x != x0, px & 0xFF, pz & 0xFF);
                    nx += sx;
                    x = px; z = pz;
                }
            }
        }
        else
        {
            // The same walk with z as the long axis.
            int r = adz >> 1, x = x0, z = z0, nx = x0 + sx, nz = z0 + sz;
            for (int i = 1; i <= adz; i++)
            {
                r = (short)(r + adx);
                px = x;
                if (r >= adz) { r = (short)(r - adz); px = nx; nx += sx; }
                pz = nz;
                if (!Grid.IsGentle(x, z, px, pz) || !Grid.IsFree(px & 0xFF, pz & 0xFF, footprint))
                    return (z != z0, px & 0xFF, pz & 0xFF);
                nz += sz;
                x = px; z = pz;
            }
        }
        // The whole line was clear: moved unless start and target are the same cell; a zero-length
        // line returns (false, x0, z0).
        return ((px & 0xFF) != x0 || (pz & 0xFF) != z0, px & 0xFF, pz & 0xFF);
    }

    /// <summary>
    /// Where the step from <paramref name="a"/> to <paramref name="b"/> meets the walk
    /// circle, or <c>null</c> when it misses it.
    /// </summary>
    internal static Vector2? ClipToCircle(Vector2 centre, float radius, Vector2 a, Vector2 b)
    {
        var delta = b - a;
        // A step starting at the centre crosses at radius along its own direction; the length
        // floor keeps a zero step from dividing by zero and then returns a itself.
        if (centre == a)
        {
            float len = MathF.Max(MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y), 1e-6f);
            return new Vector2(delta.X / len * radius + a.X, delta.Y / len * radius + a.Y);
        }

        var v = a - centre;
        // Solving |a + t·delta - centre|² = radius² for t gives A·t² + B·t + (C - radius²) = 0.
        float A = delta.X * delta.X + delta.Y * delta.Y;
        float B = (v.X * delta.X + v.Y * delta.Y) * 2f;
        float C = v.X * v.X + v.Y * v.Y;
        float disc = B * B - A * (C - radius * radius) * 4f;
        // No real root: the step's line never meets the circle.
        if (disc < 0f) return null;

        // With A positive, start is the larger root and end the smaller.
        float root = MathF.Sqrt(disc),
              recip = 1f / (A + A),
              start = (root - B) * recip,
              end = (-root - B) * recip,
              pick = start;
        // Only crossings with t in 0..1 lie on the step, and when both do the earlier one, end, is
        // taken. From (1,0) to (5,0) round (0,0) with radius 2: A=16, B=8, C=1, disc=256,
        // start=0.25, end=-0.75, giving (2,0). From (-3,0) to (3,0): start≈0.833, end≈0.167,
        // giving (-2,0).
        if (start is < 0f or > 1f)
        {
            if (end is < 0f or > 1f) return null;
            pick = end;
        }
        else if (end is >= 0f and <= 1f && end <= start) pick = end;
        return new Vector2(delta.X * pick + a.X, delta.Y * pick + a.Y);
    }

    /// <summary>
    /// Closing in when no planned step does the job. True means handled; false means
    /// there is no target or it is too far to close in on.
    /// </summary>
    private bool ApproachTarget(EnemyAI ai)
    {
        var actor = ai.Combatant;
        // Target is a slot index; a negative one means none.
        var target = ai.Target >= 0 ? _slots[ai.Target] : null;
        if (target == null || actor.Freed || target.Freed) return false;

        Vector2 actorAt = Local(actor.Body.Sphere.Position),
                targetAt = Local(target.Body.Sphere.Position);
        // The distance comes from the combatants' cells, while the walk below runs between body
        // positions relative to the arena origin.
        float centreToCentre = Vector2.Distance(actor.Cell, target.Cell),
              reach = actor.Body.ScaledRadius + target.Body.ScaledRadius,
              gap = centreToCentre - reach;
        // Only a target within ApproachReach (2.25) of touching is closed in on.
        if (centreToCentre > reach + ApproachReach) return false;
        // Standing on the target would make the fraction below divide by zero, so act at once.
        if (centreToCentre == 0f) { Execute(ai); return true; }

        // Walks the share gap/centreToCentre of the way, stopping at touching: cells 4 apart with
        // radii 1 and 1 give gap 2 and share 0.5.
        StartWalkTo(ai, actorAt, targetAt, gap / centreToCentre);
        return true;
    }

    /// <summary>
    /// World XZ made relative to the arena origin.
    /// </summary>
    private Vector2 Local(Vector3 at) => new(at.X - Origin.X, at.Z - Origin.Z);

    private void StartWalkTo(EnemyAI ai, Vector2 from, Vector2 to, float fraction)
    {
        var c = ai.Combatant;
        var end = (to - from) * fraction + from;
        c.Body.Queue(new Vector2((Origin.X + end.X), (Origin.Z + end.Y)), c.Body.ScaledRadius);
        var (ox, oz) = Cell8(c);
        // Vacated before Cell changes, because Cell8 reads the cell the footprint sits on.
        Grid.Vacate(ox, oz, c.Footprint);
        c.Cell = end;
        var (nx, nz) = Cell8(c);
        Grid.Occupy(nx, nz, c.Footprint);
        StartWalk(c);
    }

    private void Execute(EnemyAI ai)
    {
        // A weapon swap uses up the action: SwapWeapon has already put the battle to rest.
        if (ai.Wanted != ai.Kind && ChooseWeapon(ai)) return;

        AimAreaSpell(ai);
        // With no target either set offers, or none it can act on, the turn rests out.
        if (!PrepareTargetSets(ai) || !CanActOnTarget(ai))
        {
            EnterRest();
            return;
        }

        // Hands the turn to facing the target that CanActOnTarget stored in Target.
        FaceCombatant(ai.Combatant, _slots[ai.Target]);
    }

    private bool PrepareTargetSets(EnemyAI ai)
    {
        var c = ai.Combatant;
        c.SyncFromBody(this);
        RebuildTargets(c);
        // A caster looks for a spell target first and falls back to a weapon; every other kind
        // tries the weapon first.
        return ai.Kind == AiKind.Caster
            ? SelectSpellTarget(ai) || SelectWeaponTarget(ai)
            : SelectWeaponTarget(ai) || SelectSpellTarget(ai);
    }

    private bool SelectWeaponTarget(EnemyAI ai)
    {
        // A still-eligible current target stays, as the only selection.
        if (ai.Target >= 0 && TargetsA.IsCandidate(ai.Target))
        {
            TargetsA.ClearSelection();
            TargetsA.Select(ai.Target);
        }
        else if (TargetsA.Candidates != 0 && TargetsA.Selected != 0)
            ai.Target = TargetsA.Cursor;
        else return false;
        // Clearing the spell set leaves the weapon choice as the only one marked.
        TargetsB.Clear();
        return true;
    }

    private bool SelectSpellTarget(EnemyAI ai)
    {
        // The current target is kept only if it is both a candidate and selected in the spell set;
        // otherwise the set's cursor is taken.
        if (ai.Target is < 0 || !TargetsB.IsCandidate(ai.Target) || !TargetsB.IsSelected(ai.Target))
        {
            if (TargetsB.Candidates == 0 || TargetsB.Selected == 0) return false;
            ai.Target = TargetsB.Cursor;
        }
        TargetsA.Clear();
        return true;
    }

    private bool CanActOnTarget(EnemyAI ai)
    {
        // Target is written before the checks, so it holds -1 when the AI has none.
        Target = ai.Target;
        if (ai.Target < 0) return false;
        Combatant target = _slots[ai.Target];
        if (target == null) return false;
        Combatant c = ai.Combatant;
        return ai.Kind == AiKind.Caster
            ? CanCast(c, target) || CanAttack(c, target)
            : CanAttack(c, target) || CanCast(c, target);
    }

    private void FaceCombatant(Combatant c, Combatant t)
    {
        NextState = State = CombatState.Facing;
        var delta = t.Cell - c.Cell;
        // A zero delta keeps the old facing, passed as the fallback.
        c.Facing = SafeNormalize.Of(delta, c.Facing);
        // Any queued waypoints are dropped.
        c.Body.ClearPath();
        _turning = true;
    }

    private void EnterRest()
    {
        State = CombatState.Rest;
        _rest = RestTicks;
    }

    private void StepRest()
    {
        // Pre-decrement: starting from RestTicks 120, the turn ends on the 120th call.
        if (--_rest > 0) return;
        if (Current is { } c) EndTurn(c);
    }

    /// <summary>
    /// Takes the walk in one tick. False when there's nothing in flight to skip, a fade
    /// is running or a line is being held.
    /// </summary>
    public bool SkipWalk()
    {
        if (State != CombatState.Moving || Fade.Fading || Lines.Hold != null
            || Current is not { Freed: false } c) return false;
        return c.Body.SkipToEnd(World);
    }

    private void StepMoving()
    {
        if (Current is not { } c) return;
        // A freed combatant has nothing left to walk.
        if (c.Freed) { EndTurn(c); return; }

        var body = c.Body;
        var position = body.Sphere.Position;
        // Progress this tick as distance times 200, truncated: 0.01 moved gives 2, under
        // StuckMove, and counts toward stuck, while 0.02 gives 4 and does not; only the low byte
        // is compared.
        int walked = (int)(Vector3.Distance(position, _walkedFrom) * 2f * 100f);
        if ((walked & 0xFF) < StuckMove) Stuck--;
        // A body that gave up empties the budget, so the next check abandons the walk.
        if (body.GaveUp)
        {
            body.GaveUp = false;
            Stuck = 0;
        }
        _walkedFrom = position;

        // Body stopped with nothing queued: return to the saved state, where a return to AI
        // becomes a Facing turn and any other state ends the turn.
        if (!body.Moving && body.Queued.Count == 0)
        {
            State = NextState;
            if (NextState == CombatState.AI) { State = CombatState.Facing; _turning = true; }
            else EndTurn(c);
        }
        else if (Stuck < 1)
        {
            // Out of budget, the path is dropped; an AI then advances its flight, or acts if not
            // fleeing, and any other combatant ends its turn.
            body.ClearPath();
            if (c.Ai is { } ai2) FleeAdvance(ai2);
            else EndTurn(c);
        }
    }

    private void FleeAdvance(EnemyAI ai)
    {
        var c = ai.Combatant;
        c.SyncFromBody(this);
        // Not fleeing, so just act.
        if (!ai.IsFleeing) { Execute(ai); return; }
        bool gone = false;

        // The flight has a set number of advances, and the last takes the combatant off.
        if (--ai.FlightLeft == 0)
        {
            Leave(c);
            gone = true;
        }
        else if (NearestFleePoint(c) is { } near && near.Item2 <= FleePointNear)
        {
            // Coming within FleePointNear (1.5) of a flee point also counts as escaped.
            Leave(c);
            gone = true;
        }

        // Moving less than a cell from where this turn's flight began also makes it leave.
        if (!gone && Vector2.Distance(c.Cell, FleeOrigin) < 1f) Leave(c);
        // Every advance rests out the turn, whether or not the combatant left.
        EnterRest();
    }

    /// <summary>
    /// Settles the kind the routine asked for, swapping to the spare weapon when it
    /// suits that kind better. True when the weapon was swapped.
    /// </summary>
    private bool ChooseWeapon(EnemyAI ai)
    {
        var c = ai.Combatant;
        var weapon = WeaponOf(c);
        var spare = ai.Spare?.Item.Weapon;

        // The wanted kind is settled even when no swap follows, so Execute skips this until Wanted
        // changes again.
        ai.Kind = ai.Wanted;
        c.Spell = SpellChoice.None;
        bool swapped = false;
        if (ai.Kind == AiKind.Melee)
        {
            c.Action = CombatAction.Melee;
            // Swap only when the weapon in hand can't melee and the spare can; an empty hand keeps
            // melee without a swap.
            if (weapon != null && !AllowsMelee(weapon)
                && spare != null && AllowsMelee(spare)) swapped = SwapWeapon(ai);
        }
        if (ai.Kind == AiKind.Ranged)
        {
            // A close-range weapon in hand and a ranged one spare → take it up.
            c.Action = CombatAction.Ranged;
            if (weapon != null && weapon.Range == 0
                && spare is { Range: not 0 }) swapped = SwapWeapon(ai);
        }

        // Targets are rebuilt for the new action whether or not a weapon changed hands; a kind
        // other than melee or ranged leaves the action as it was.
        RebuildTargets(c);
        return swapped;
    }

    /// <summary>
    /// A weapon with range that passes this also serves as MeleeOrRanged in SwapWeapon.
    /// </summary>
    private bool AllowsMelee(WeaponRecord w)
        => w.Range == 0 || w.Class is WeaponClass.Sword or WeaponClass.Hafted
           || (_rules.CloseRange?.Contains(w.Id) ?? false);

    /// <summary>Takes the spare up and keeps the current weapon as the new spare.</summary>
    private bool SwapWeapon(EnemyAI ai)
    {
        if (ai.Spare is not { } spare) return false;
        var c = ai.Combatant;
        var equip = c.Sheet.Equipment;
        // The hand is emptied first; if the spare is refused it goes to Restore, and the lowered
        // weapon still becomes the new spare.
        var lowered = equip.RemoveWeapon();
        if (equip.EquipWeapon(spare) != EquipRefusal.None) equip.Restore(spare, -1);
        ai.Spare = lowered;
        // Drawn holds when any of the rules' missiles names the weapon just taken up.
        c.Drawn = _rules.Missiles?.Any(m => m.Weapon == spare.Id) ?? false;
        Write(Line(ChangesWeaponsLine, c));
        EnterRest();

        // A weapon that can strike close and also has range serves both actions.
        if (spare.Item.Weapon is { } took && AllowsMelee(took) && took.Range != 0)
            c.Action = CombatAction.MeleeOrRanged;
        c.EquipVisuals(_rules);
        return true;
    }

    public Combatant? CameraOwner { get; private set; }

    public MissileFlight? Flight { get; private set; }

    public bool FirstEnemyDied { get; internal set; }

    internal CombatRecord Rules => _rules;

    /// <summary>
    /// Both target sets' state for one slot as flags; a slot can carry all four at once.
    /// </summary>
    public TargetMarks Marks(int slot)
    {
        var marks = TargetMarks.None;
        if (TargetsA.IsCandidate(slot)) marks |= TargetMarks.AttackCandidate;
        if (TargetsA.IsSelected(slot)) marks |= TargetMarks.AttackSelected;
        if (TargetsB.IsCandidate(slot)) marks |= TargetMarks.SpellCandidate;
        if (TargetsB.IsSelected(slot)) marks |= TargetMarks.SpellSelected;
        return marks;
    }

    internal void RebuildTargets(Combatant c)
    {
        TargetsA.Rebuild(this, c);
        TargetsB.Rebuild(this, c);
    }

    public bool CanAttack(Combatant a, Combatant t) => CanAttack(a, t, a.Action);

    public bool CanAttack(Combatant a, Combatant t, CombatAction action)
    {
        // Entities the rules list as untargetable are refused before anything else.
        if (_rules.Untargetable?.Contains(t.Entity) ?? false) return false;

        if (!a.Healing)
        {
            // During the troubadour prompt only oneself can be chosen.
            if (State == CombatState.TroubadourPrompt) return ReferenceEquals(t, a);
            if (t.Gone || t.Sheet.IsDead || action == CombatAction.None) return false;

            // A potion that isn't a flask can only be drunk by its holder.
            if (action == CombatAction.Flask && a.Potion is { } potion && !Potions.IsFlask(potion))
            {
                // The holder must be the target, and any non-default answer from CanDrink refuses.
                if (!ReferenceEquals(t, a) || Potions.CanDrink(a.Sheet, potion, true) != default) return false;
            }
            else if (a.Hostile == t.Hostile) return false;
        }
        else
        {
            // A healer picks a living, same-side member below full health.
            if (t.Sheet.IsDead || t.Gone || a.Hostile != t.Hostile || t.Sheet.Hp == t.Sheet.MaxHp) return false;
            // Healing oneself is refused only when marked LayOnHands.
            if (ReferenceEquals(t, a)) return !a.Flags.HasFlag(CombatantFlags.LayOnHands);
        }

        int tx = ArenaGrid.CellOf(t.Cell.X), tz = ArenaGrid.CellOf(t.Cell.Y);
        if (t.Freed || !Reaches(a, t, action)) return false;
        int ax = ArenaGrid.CellOf(a.Cell.X), az = ArenaGrid.CellOf(a.Cell.Y);
        // A clear grid walk between the cells counts as sight; otherwise a line is tested between
        // the two heads.
        if (Grid.WalkClear(ax, az, tx, tz, 0)) return true;
        return HasSight(Head(a), Head(t), a.Slot, t.Slot);
    }

    private static Vector3 Head(Combatant c)
    {
        var at = c.Body.Sphere.Position;
        // The bottom of the body sphere plus the look's height times its scale.
        at.Y = c.Body.Sphere.Position.Y - c.Body.ScaledRadius + c.Look.Height * c.Look.Scale;
        return at;
    }

    private bool Reaches(Combatant a, Combatant t, CombatAction action)
    {
        if (action == CombatAction.Flask) return true;
        if (a.Healing) return a.IsWithinReach(this, t);
        if (action is not (CombatAction.Melee or CombatAction.Ranged or CombatAction.MeleeOrRanged)) return false;

        var weapon = WeaponOf(a);
        if (weapon == null) return false;
        if (action == CombatAction.Melee) return a.IsWithinReach(this, t);

        // Cell distance truncated to whole units: 2.9 gives 2, which a plain ranged attack
        // refuses, and 3.5 gives 3, allowed with a range of 8.
        uint distance = (uint)Vector2.Distance(a.Cell, t.Cell);
        // MeleeOrRanged needs only the weapon's range; a plain ranged attack also needs
        // FreeOfOpponents and a distance over 2.
        return action == CombatAction.MeleeOrRanged
            ? distance <= weapon.Range
            : FreeOfOpponents(a) && distance > 2 && distance <= weapon.Range;
    }

    public bool HasSight(Vector3 from, Vector3 to, int fromSlot, int toSlot)
    {
        var delta = to - from;
        // The floor keeps the division below finite; coincident points see each other.
        float length = MathF.Max(delta.Length(), 1e-6f);
        if (length <= 1e-6f) return true;
        var dir = delta / length;
        // A sphere of radius 0.1 swept through the world blocks the line at any hit.
        if (SpherePhysics.Sweep(World, from, to, 0.1f, false, out _, out _, null)) return false;

        // Other bodies standing on the line block it too.
        for (int i = 0; i < InPlay; i++)
        {
            // The looker and the looked-at never block the line themselves.
            if (i == fromSlot || i == toSlot) continue;
            var other = _slots[i];
            if (other == null || other.Sheet.IsDead || other.Gone || other.Freed) continue;
            var at = other.Body.Sphere.Position;
            // along is the projection times length, so 0 < along < length² keeps only bodies
            // strictly between the ends, and along/length is the distance along the line.
            float along = Vector3.Dot(delta, at - from);
            if (along <= 0f || along >= length * length) continue;
            var nearest = dir * (along / length) + from;
            // A body whose centre lies within its own sphere radius of the line blocks it.
            if (Vector3.Distance(nearest, at) <= other.Body.Sphere.Radius) return false;
        }
        return true;
    }
}
