using DRADALIA.Core.Actors;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using System.Collections.Concurrent;
using System.Numerics;

namespace DRADALIA.Core.Movement;

/// <summary>
/// Runs every stage cut-scene twice, once with the original actor movement and once with the
/// modern one, from the same start, and measures what changed. The aim is to find the
/// modification patches that misbehave, not to restore how the original engine happened to play.
/// </summary>
/// <remarks>
/// A difference is not necessarily a bug - a patch exists because the retail behaviour depended on
/// an emulation defect, so where one fires is exactly where the two runs are expected to part.
/// </remarks>
public static class MovementCompare
{
    /// <summary>One scripted run to play out, and the stage cut-scene that hosts it.</summary>
    public sealed record Launch(RecordId Script, ScriptStart From, ChunkRef Stage, int Sources);

    /// <summary>Comparison options.</summary>
    /// <remarks>
    /// <see cref="Limit"/> is a safety valve against a script that never ends.
    /// </remarks>
    public sealed record Options(int ReadTicks = 120, int Limit = 100_000);

    /// <summary>One walk: how many ticks it took, and the moves cued for it.</summary>
    public sealed record Walk(int Ticks, IReadOnlyList<MoveCue> Moves);

    /// <summary>An actor as the script left him.</summary>
    public sealed record ActorEnd(RecordId Entity, Vector3 Position, int PutAtGoal, float Pop, float Jump,
        bool OffGround, bool FellOut);

    /// <summary>One run of one launch.</summary>
    public sealed record Outcome(MovementMode Movement, Vector3 Origin, int Ticks, bool Ended,
        ScriptWait? Waiting, IReadOnlyList<ActorEnd> Actors, IReadOnlyList<Walk> Walks,
        IReadOnlyDictionary<ScriptWait, int> Waits, IReadOnlyList<string> Problems);

    /// <summary>How a modified run departs from the original one.</summary>
    public enum Severity
    {
        /// <summary>Same course (timing differs by no more than a few ticks).</summary>
        Same,
        /// <summary>Same walk, same end point, reached on different ticks.</summary>
        Timing,
        /// <summary>An actor ends somewhere else.</summary>
        Place,
        /// <summary>An actor ends up off the floor in one of the two runs.</summary>
        Ground,
        /// <summary>An actor jumps during the run in one of the two runs only.</summary>
        Jump,
        /// <summary>An actor was put at his goal a different number of times.</summary>
        GiveUp,
        /// <summary>An actor walks out of the world in one of the two runs.</summary>
        FellOut,
        /// <summary>The two runs take a different course or end differently.</summary>
        Ending
    }

    /// <summary>
    /// The launches to compare: every cut-scene started from a map's dialogue object or monster party,
    /// deduplicated by (script, reference point, stage), ordered stably.
    /// </summary>
    public static IReadOnlyList<Launch> Launches(PluginSet plugins)
    {
        // Which map set each chunk belongs to.
        var of = plugins.All<MapSetRecord>("mapset")
            .SelectMany(s => s.Chunks.Select(c => (Voxel: c.Map, Chunk: new ChunkRef(s.Id, c.Row, c.Column))))
            .GroupBy(c => c.Voxel).ToDictionary(g => g.Key, g => g.First().Chunk);

        var found = new List<(RecordId Script, ScriptStart From, ChunkRef Stage)>();
        void See(RecordId? dialogue, ScriptStart from, ChunkRef? stage)
        {
            if (dialogue is null || stage is null || Mode(plugins, (RecordId)dialogue) != DialogueMode.Cutscene) return;
            found.Add(((RecordId)dialogue, from, (ChunkRef)stage));
        }

        foreach (var map in plugins.All<MapRecord>("map"))
        foreach (var o in map.Objects)
        {
            var voxel = MapRecord.VoxelId(map.Id, o.Index);
            switch (o)
            {
                case DialogueObject d when d.Stage is { } stage:
                    See(d.Script, new ScriptStart(d.RefPointBase, voxel), stage);
                    break;
                case MonsterPartyObject m when m.Dialogue is { } dlg && ((int)m.Flags & 4) == 0
                                              && of.TryGetValue(map.Id, out var stage):
                    See(dlg, new ScriptStart(0, voxel), stage);
                    break;
            }
        }

        // Where the run starts is a property of how the scene is launched, not of the script: three
        // objects share dialogue 46 with bases 7, 9 and 17. Grouping by base and stage as well as by
        // script keeps those apart.
        return found
            .GroupBy(f => (f.Script, f.From.RefPoint, f.Stage))
            .Select(g => new Launch(g.Key.Script, g.First().From, g.Key.Stage, g.Count()))
            .OrderBy(l => l.Script.ToString(), StringComparer.Ordinal).ThenBy(l => l.From.RefPoint).ToArray();
    }

    private static DialogueMode? Mode(PluginSet plugins, RecordId script) =>
        plugins.TryGet<DialogueRecord>(script)?.Mode;

    /// <summary>Plays every launch in both modes and reports where they part.</summary>
    /// <remarks>Every launch of one stage starts from one world but never affects another's.</remarks>
    public static IReadOnlyList<Difference> Run(PluginSet plugins, IEnumerable<Launch> launches,
        Options options, out IReadOnlyList<string> skipped)
    {
        // One world per stage: every launch of a stage starts from the same one, so it is built once
        // per stage, not once per launch.
        // The clips each actor plays are a property of the actor record, not of the launch. They are
        // shared across the parallel runs, and each is read at most once even when runs race.
        var clips = new ConcurrentDictionary<RecordId, Lazy<ActorClips>>();
        var results = new ConcurrentBag<Difference>();
        var missed = new ConcurrentBag<string>();

        // The stages can play out at the same time. Within a stage the launches stay sequential.
        var byStage = launches.GroupBy(l => l.Stage).ToList();
        Parallel.ForEach(byStage, group =>
        {
            var stage = Stage(plugins, group.Key);
            if (stage is null)
            {
                foreach (var launch in group) missed.Add($"{launch.Script}: its stage {group.Key.MapSet} ({group.Key.Row}, {group.Key.Column}) isn't in any plugin.");
                return;
            }

            foreach (var launch in group)
            {
                var script = plugins.TryGet<DialogueRecord>(launch.Script);
                if (script is null) { missed.Add($"{launch.Script}: no plugin has it."); continue; }

                // Each run gets its own CutScene, sharing the stage.
                var original = Play(plugins, script, launch.From, stage, MovementMode.Original, options, clips, null);
                var modern = Play(plugins, script, launch.From, stage, MovementMode.Modern, options, clips, null);
                results.Add(new Difference(launch, original, modern));
            }
        });

        skipped = missed.Order(StringComparer.Ordinal).ToArray();
        return Rank(results);
    }

    /// <summary>Orders differences so the worst are first.</summary>
    public static IReadOnlyList<Difference> Rank(IEnumerable<Difference> differences) =>
        differences.OrderByDescending(d => d.Severity).ThenByDescending(d => d.Magnitude)
            .ThenBy(d => d.Launch.Script.ToString(), StringComparer.Ordinal).ThenBy(d => d.Launch.From.RefPoint).ToArray();

    /// <summary>
    /// The stage a launch plays on, placed, with the world streamed in around the centre of its cell;
    /// null when its map set or stage can't be found.
    /// </summary>
    public static CutSceneStage? Stage(PluginSet plugins, ChunkRef chunk)
    {
        if (plugins.TryGet<MapSetRecord>(chunk.MapSet) is not { } set) return null;
        var world = new CollisionWorld();
        var stage = CutSceneStage.For(plugins, chunk, world);
        if (stage is null) return null;
        new ChunkStreamer(plugins, GameState.NewGame(plugins), world, set)
            .Update(stage.Origin + new Vector3(set.CellSize / 2f, 0, set.CellSize / 2f));
        return stage;
    }

    /// <summary>Plays one launch on one stage in one mode.</summary>
    public static Outcome Play(PluginSet plugins, DialogueRecord script, ScriptStart from, CutSceneStage stage,
        MovementMode movement, Options options,
        ConcurrentDictionary<RecordId, Lazy<ActorClips>>? clips = null, Action<int, CutScene>? watch = null)
    {
        clips ??= new();
        var log = new MoveLog();
        var scene = new CutScene(GameState.NewGame(plugins), script, from, stage, log) { Movement = movement };
        // Every animated actor's motion starts from the same seed, so both runs read the same animation.
        var motions = new Dictionary<CutSceneActor, IActorMotion>();
        var walks = new List<Walk>();
        var waits = new SortedDictionary<ScriptWait, int>();
        var pops = new Dictionary<CutSceneActor, float>();
        var jumps = new Dictionary<CutSceneActor, float>();
        // The current walk: what every actor cued, and the tick it started on.
        int? walkingSince = null;
        var cues = new List<MoveCue>();

        // The dialogue line on screen, and how many ticks it has been there.
        int line = -1, read = 0;

        scene.Start();
        int i = 0;
        for (; !scene.Over && i < options.Limit; i++)
        {
            var wait = scene.Runner.Wait ?? ScriptWait.Player;
            waits[wait] = waits.GetValueOrDefault(wait) + 1;
            bool walking = wait == ScriptWait.Move;
            if (walking && walkingSince is null)
            {
                walkingSince = i; cues = log.Moves.ToList(); log.Moves.Clear();
            }
            else if (!walking && walkingSince is { } since)
            {
                walks.Add(new Walk(i - since, cues));
                walkingSince = null;
            }

            // Read the line, then press through it, taking the first choice where there is one.
            if (scene.Accepts && scene.Page is { } p)
            {
                if (p.Line.Node != line) { line = p.Line.Node; read = 0; }
                else read++;
                if (read >= options.ReadTicks)
                {
                    if (p.Choices.Count > 0 && scene.Runner.Wait != ScriptWait.Player) scene.Press(() => scene.Runner.Choose(0));
                    else scene.Press(scene.Runner.Continue);
                    line = -1;
                }
            }

            var before = scene.Actors.Select(a => (Actor: a, Goal: a.Body.PutAtGoal, At: a.Body.Sphere.Position)).ToList();
            scene.Tick(actor => motions.TryGetValue(actor, out var m)
                ? m
                : motions[actor] = actor.Look.Actor is { } record && plugins.TryGet<ActorRecord>(record) is { } animation
                                   && clips.GetOrAdd(animation.Id, _ => new(() => ActorClips.For(plugins, animation.Scene, animation.RootTransform))).Value
                          is { Animated: true } source
                      ? new ActorMotion(animation, source, new Lcg(1))
                      : IActorMotion.Still);
            watch?.Invoke(i, scene);

            // A tick where an actor's goal changed measures how far he popped; otherwise a move of more
            // than half a unit across the floor counts as a jump.
            foreach (var (a, goal, at) in before)
            {
                var po = a.Body.Sphere.Position;
                if (a.Body.PutAtGoal != goal) pops[a] = MathF.Max(pops.GetValueOrDefault(a), Vector3.Distance(at, po));
                else { var lift = new Vector2(po.X - at.X, po.Z - at.Z).Length(); if (lift > 0.5f) jumps[a] = MathF.Max(jumps.GetValueOrDefault(a), lift); }
            }
        }

        if (walkingSince is { } s) walks.Add(new Walk(i - s, cues));

        // An actor with no floor within a hundred units under him fell out of the world; one with no
        // floor just under him is off the ground.
        var actors = scene.Actors.Select(a =>
        {
            var at = a.Body.Sphere.Position;
            var radius = a.Body.Sphere.Radius;
            var fell = !Below(stage.World, at, radius, depth: 100);
            var off = fell || !Below(stage.World, at, radius, depth: 0.1f);
            return new ActorEnd(a.Entity, at, a.Body.PutAtGoal, pops.GetValueOrDefault(a), jumps.GetValueOrDefault(a), off, fell);
        }).ToList();

        return new Outcome(movement, stage.Origin, i, scene.Over,
            scene.Over ? null : scene.Runner.Wait,
            actors, walks, waits, scene.Problems.Distinct().ToList());
    }

    private sealed class MoveLog : IScriptHost
    {
        public List<MoveCue> Moves { get; } = [];
        public void Cue(ScriptCue cue) { if (cue is MoveCue m) Moves.Add(m); }
    }

    /// <summary>Whether there is floor under the point: something hit within the depth.</summary>
    private static bool Below(CollisionWorld world, Vector3 at, float radius, float depth)
    {
        var below = new Vector3(at.X, at.Y + Lift, at.Z);
        return SphereCast.Cast(world, below, new(0, -depth - Lift, 0), radius, false, _ => true, out _);
    }

    /// <summary>The comparison of one launch.</summary>
    public sealed record Difference(Launch Launch, Outcome Original, Outcome Modern)
    {
        public IEnumerable<ActorDifference> Actors => Original.Actors.Zip(Modern.Actors).Select((p, i) => new ActorDifference(i, p.First, p.Second));

        /// <summary>Each walk compared in order, with how much the modified one takes longer.</summary>
        public IEnumerable<(int Index, Walk Original, Walk Modern, int Extra)> Walks =>
            Original.Walks.Zip(Modern.Walks).Select((p, i) => (i, p.First, p.Second, p.Second.Ticks - p.First.Ticks));

        public int TickDelta => Modern.Ticks - Original.Ticks;

        /// <summary>Whether the two runs followed a walk each and ended: same actors, same walks, same end.</summary>
        public bool SameCourse => Original.Ended == Modern.Ended && Original.Actors.Count == Modern.Actors.Count
                                  && Original.Actors.Zip(Modern.Actors).All(p => p.First.Entity == p.Second.Entity)
                                  && Original.Walks.Count == Modern.Walks.Count;

        public Severity Severity
        {
            get
            {
                if (!SameCourse) return Severity.Ending;
                var worst = Actors.Select(a => a.Severity).DefaultIfEmpty(Severity.Same).Max();
                if (worst == Severity.Same && (Math.Abs(TickDelta) > TimeTolerance
                                               || Walks.Any(w => Math.Abs(w.Extra) > TimeTolerance))) return Severity.Timing;
                return worst;
            }
        }

        /// <summary>A rough size of the difference, for ranking within a severity.</summary>
        public float Magnitude => Severity switch
        {
            Severity.Ending => Math.Abs(TickDelta) / 60f,
            Severity.GiveUp => Actors.Select(a => MathF.Max(a.Original.Pop, a.Modern.Pop)).DefaultIfEmpty(0).Max(),
            Severity.Jump => Actors.Select(a => MathF.Max(a.Original.Jump, a.Modern.Jump)).DefaultIfEmpty(0).Max(),
            Severity.Timing => Walks.Sum(w => Math.Abs(w.Extra)) / 60f,
            _ => Actors.Select(a => a.Distance).DefaultIfEmpty(0).Max(),
        };
    }

    /// <summary>How differently one actor ended.</summary>
    public sealed record ActorDifference(int Index, ActorEnd Original, ActorEnd Modern)
    {
        public float Distance => Vector3.Distance(Original.Position, Modern.Position);

        public Severity Severity =>
            Original.FellOut != Modern.FellOut ? Severity.FellOut
            : Original.PutAtGoal != Modern.PutAtGoal ? Severity.GiveUp
            : Original.Jump > 0 != Modern.Jump > 0 ? Severity.Jump
            : Original.OffGround != Modern.OffGround ? Severity.Ground
            : Distance > PlaceTolerance ? Severity.Place
            : Severity.Same;
    }

    /// <summary>How many ticks two runs may differ by and still count as the same timing.</summary>
    public const int TimeTolerance = 15;

    /// <summary>How far apart two runs' actors may end and still be the same place.</summary>
    public const float PlaceTolerance = 0.5f;

    /// <summary>The least move across the floor in one tick that counts as a jump.</summary>
    public const float JumpLeast = 0.5f;

    /// <summary>How high above the actor the floor probe starts.</summary>
    const float Lift = 0.25f;
}
