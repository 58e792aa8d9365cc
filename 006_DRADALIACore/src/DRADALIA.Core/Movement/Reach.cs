using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Movement;

/// <summary>
/// The floor a character can stand on and walk to, measured rather than asserted.
/// It is found by running the shipped movement: a body is set down at each start,
/// holds a way, and the cells it stands in and where it settles are kept. Every
/// place it settles is explored again in turn.
/// </summary>
public sealed class Reach
{
    public static readonly RecordId Alaron = RecordId.Hex("actor", 9721);

    private const float Underfoot = 0.1f;
    private const int RestingTicks = 10;
    private const float Still = 0.05f;

    /// <summary>How far one settled run goes, and when it is settled.</summary>
    public sealed record Options(
        MovementMode Movement,
        float Pace = 1f,
        ModernRules? Rules = null,
        int Ways = 12,
        int RunTicks = 60 * 2,
        int RestTicks = 60 * 1 + 30,
        float StartCell = 2f,
        (System.Numerics.Vector3 Min, System.Numerics.Vector3 Max)? Within = null);

    private readonly Dictionary<Cell, (Vector3 Start, Vector2 Way)> _via;
    private readonly Dictionary<Vector3, (Vector3 Start, Vector2 Way)> _parents;

    private Reach(MapSetRecord set,
        Dictionary<Cell, (Vector3 Start, Vector2 Way)> cells,
        Dictionary<Vector3, (Vector3 Start, Vector2 Way)> parents, int runs)
    {
        _parents = parents;
        Set = set;
        Cells = cells.Keys.ToHashSet();
        _via = cells;
        Runs = runs;
    }

    public MapSetRecord Set { get; }

    /// <summary>Every cell a run stood in.</summary>
    public IReadOnlySet<Cell> Cells { get; }

    /// <summary>How many runs were made, every way from every place explored.</summary>
    public int Runs { get; }

    /// <summary>
    /// Where runs came to rest and were explored on from, rather than where
    /// they began.
    /// </summary>
    public IReadOnlyCollection<Vector3> Rests => _parents.Keys;

    /// <summary>
    /// The runs that led to one cell, latest first: the run that stood in it, then
    /// the run that brought that one's start to rest, and so on back to one of the
    /// starts.
    /// </summary>
    public IEnumerable<(Vector3 Start, Vector2 Way)> Path(Cell cell)
    {
        var run = _via[cell];
        while (true)
        {
            yield return run;

            if (!_parents.TryGetValue(run.Start, out run))
                break;
        }
    }

    /// <summary>
    /// Where exploring starts from: every teleporter landing into the set, every
    /// spawn and every savepoint in it. Each is a position and the height wanted
    /// to set a sphere down near, if there is one.
    /// </summary>
    public static IReadOnlyList<(Vector3 At, float? Near)> Starts(PluginSet plugins, MapSetRecord set) => set.Id == Combat.Arena.MapSet
        ? ArenaStarts(plugins)
        : [.. plugins.All<MapRecord>("map")
            .SelectMany(map => map.Objects.OfType<TeleporterObject>())
            .Where(teleporter => teleporter.Destination.MapSet == set.Id)
            .Select(teleporter => TeleportArrival.For(plugins, teleporter))
            .OfType<TeleportArrival>()
            .Select(landing =>
            {
                var at = set.Origin(landing.Chunk.Row, landing.Chunk.Column) + landing.Position;

                return ((Vector3 At, float? Near))(At: at, Near: at.Y - 0.5f);
            }),

            .. (set.Spawns ?? []).Select(spawn =>
                ((Vector3 At, float? Near))(
                    At: set.Origin(spawn.Row, spawn.Column) + new Vector3(spawn.Position.X, 0, spawn.Position.Y),
                    Near: null)),

            .. set.Chunks.SelectMany(entry =>
                plugins.Get<MapRecord>(entry.Map).Objects.OfType<SavePointObject>()
                    .Select(objectX =>
                    {
                        var at = set.Origin(entry.Row, entry.Column) + objectX.Position;

                        return ((Vector3 At, float? Near))(At: at, Near: at.Y - 0.5f);
                    }))];

    /// <summary>
    /// Where exploring starts for the arena: every team point of each arena map,
    /// one placement per map, without the flee points.
    /// </summary>
    public static IReadOnlyList<(Vector3 At, float? Near)> ArenaStarts(PluginSet plugins)
    {
        var starts = new List<(Vector3 At, float? Near)>();

        starts.AddRange(ArenaPlacements(plugins)
            .Where(p => !p.Point.StartsWith("flee", StringComparison.Ordinal))
            .Select(p => ((Vector3 At, float? Near))(p.At, Near: null)));

        return starts;
    }

    /// <summary>
    /// Every point a fight places its force on, once per arena map: the team
    /// points (the five sets by letter, for both sides), then the flee points.
    /// <see cref="ArenaStarts"/> is built from these, dropping the flee points.
    /// </summary>
    public static IEnumerable<(int Number, string Point, Vector3 At)> ArenaPlacements(
        PluginSet plugins)
    {
        var maps = new HashSet<RecordId>();

        for (var number = 0; number < 28; number++)
        {
            var arena = Combat.Arena.For(plugins, number);

            if (arena is null || !maps.Add(arena.Map.Id))
                continue;

            var parts = new[] { true, false }
                .SelectMany(good => Enumerable.Range(0, 5).SelectMany(set =>
                    Enumerable.Range(0, 4).Select(letter => Battle.SpawnPoint(good, set, letter))))
                .Concat(Enumerable.Range(0, 8).Select(Battle.FleePoint));

            foreach (var part in parts)
                if (arena.Point(part) is { } point)
                    yield return (number, part, Battle.BodyStart(arena.Origin, Battle.CellOf(point)));
        }
    }

    /// <summary>
    /// Where a sphere comes to rest at that XZ: set down near a stated height first,
    /// then straight down from where that left it, and only when asked for, sliding
    /// off sideways with a fixed seed (<see cref="Rng.Lcg"/>).
    /// </summary>
    public static (Vector3 At, bool Found) SetDownAt(CollisionWorld world,
        Vector3 at, float? near, bool sideways = false)
    {
        var (placed, found) = Body.SetDown(world, at, 0.5f, near: near);

        if (!found && near is not null)
            (placed, found) = Body.SetDown(world, placed, 0.5f);

        return !found && sideways
            ? Body.SetDown(world, at, 0.5f, random: new Lcg(0))
            : (placed, found);
    }

    /// <summary>
    /// Where a run comes to rest from some feet: holding a way for the run's ticks,
    /// noting each cell it stands in, then resting; null if it falls out or never
    /// settles.
    /// </summary>
    static Vector3? Run(CollisionWorld world, Vector3 from, Vector2 way,
        Options options, ActorClips clips, ActorRecord actor, List<Cell> passed)
    {
        var player = Player(from, way, options);
        var animation = new ActorMotion(actor, clips, new Lcg(0));

        for (var tick = 0; tick < options.RunTicks; tick++)
        {
            player.Step(world, new MoveInput(Vector2.UnitY, false, false), way, animation);

            if (player.FellOut)
                return null;

            if (Standing(world, player) && Inside(player.Feet, options))
                passed.Add(Cell.Of(player.Feet));
        }

        return Rest(player, world, way, options, animation, passed);
    }

    /// <summary>Where a body set down somewhere comes to rest without a run first.</summary>
    static Vector3? Rest(CollisionWorld world, Vector3 at, Vector2 way, Options options,
        ActorClips clips, ActorRecord actor, List<Cell>? passed)
        => Rest(Player(at, way, options), world, way, options,
            new(actor, clips, new Lcg(0)), passed);

    static Vector3? Rest(PlayerMotion player, CollisionWorld world, Vector2 way,
        Options options, ActorMotion animation, List<Cell>? passed)
    {
        var resting = 0;
        var feet = player.Sphere.Position;

        for (var tick = 0; tick < options.RestTicks && resting < RestingTicks; tick++)
        {
            player.Step(world, new MoveInput(Vector2.Zero, false, false), way, animation);

            if (player.FellOut)
                return null;

            var settled = Standing(world, player);

            if (settled && Inside(player.Feet, options))
                passed?.Add(Cell.Of(player.Feet));

            if (settled && Vector3.Distance(feet, player.Sphere.Position) < Still)
                resting++;
            else
            {
                feet = player.Sphere.Position;
                resting = 0;
            }
        }

        return resting < RestingTicks ? null : player.Sphere.Position;
    }

    static PlayerMotion Player(Vector3 at, Vector2 way, Options options) => new(at, way)
    {
        Movement = options.Movement,
        Pace = options.Pace,
        Rules = options.Rules ?? ModernRules.Default
    };

    static bool Inside(Vector3 at, Options options) => options.Within is not { } box
        || at.X >= box.Min.X && at.Y >= box.Min.Y && at.Z >= box.Min.Z
        && at.X <= box.Max.X && at.Y <= box.Max.Y && at.Z <= box.Max.Z;

    /// <summary>Whether a body rests on something rather than only having arrived.</summary>
    static bool Standing(CollisionWorld world, PlayerMotion player) =>
        SphereCast.Cast(world, player.Sphere.Position, new Vector3(0, -Underfoot, 0), 0.5f,
            player.Sphere.IgnoresSeeThrough, _ => true, out _);

    /// <summary>
    /// Each cell the starts can reach, running every way from each place a run
    /// settles, one chunk at a time. Places within one start cell of one another
    /// would repeat the same runs, so only the first found there is explored.
    /// </summary>
    /// <param name="starts">Each is a position an actor can be placed where something arrives, with the height to set it down near.</param>
    public static Reach Explore(PluginSet plugins, MapSetRecord set,
        IEnumerable<(Vector3 At, float? Near)> starts, Options options)
    {
        var world = new CollisionWorld();
        var chunks = new ChunkStreamer(plugins, GameState.NewGame(plugins), world, set);
        var actor = plugins.Get<ActorRecord>(Alaron);
        var clips = ActorClips.For(plugins, actor.Scene, actor.RootTransform)
            ?? throw new InvalidDataException($"{Alaron} has no animations.");
        var cells = new Dictionary<Cell, (Vector3, Vector2)>();
        var started = new HashSet<Cell>();
        var pending = new SortedDictionary<(int Row, int Column), List<Vector3>>();
        var parents = new Dictionary<Vector3, (Vector3 Start, Vector2 Way)>();
        var ways = Enumerable.Range(0, options.Ways).Select(i => new Vector2(
            MathF.Sin(i * 2 * MathF.PI / options.Ways), MathF.Cos(i * 2 * MathF.PI / options.Ways))).ToArray();

        void Add(Vector3 at, (Vector3 Start, Vector2 Way)? parent = null)
        {
            if (!Inside(at, options)
                || chunks.ChunkAt(at) is not { } entry
                || !started.Add(Cell.Of(at, options.StartCell)))
                return;

            if (parent is { } way)
                parents.TryAdd(at, way);

            if (!pending.TryGetValue((entry.Row, entry.Column), out var queue))
                pending[(entry.Row, entry.Column)] = queue = [];

            queue.Add(at);
        }

        var runs = 0;

        foreach (var (point, near) in starts)
        {
            if (!Inside(point, options))
                continue;

            chunks.Update(point);

            var (foot, found) = SetDownAt(world, point, near, set.Id == Combat.Arena.MapSet);

            if (found && Rest(world, foot, Vector2.UnitY, options, clips, actor, null) is { } settled)
                Add(settled);
        }

        while (pending.Count > 0)
        {
            var (chunk, from) = pending.First();
            pending.Remove(chunk);

            chunks.Update(set.Origin(chunk.Row, chunk.Column) + new Vector3(set.CellSize / 2f, 0, set.CellSize / 2f));

            var results = new (List<Cell> Passed, Vector3? Settled)[from.Count * ways.Length];

            Parallel.For(0, results.Length, i =>
            {
                List<Cell> passed = [];
                results[i] = (passed, Run(world, from[i / ways.Length], ways[i % ways.Length], options, clips, actor, passed));
            });

            runs += results.Length;

            for (var r = 0; r < results.Length; r++)
            {
                var (passed, rest) = results[r];

                foreach (var cell in passed)
                    cells.TryAdd(cell, (from[r / ways.Length], ways[r % ways.Length]));

                if (rest is { } settled)
                    Add(settled, (from[r / ways.Length], ways[r % ways.Length]));
            }
        }

        return new(set, cells, parents, runs);
    }

    /// <summary>Whether this cell or any cell beside it was reached.</summary>
    public bool Covers(Cell cell)
    {
        for (var dx = -1; dx <= 1; dx++)
            for (var dz = -1; dz <= 1; dz++)
                for (var dy = -1; dy <= 1; dy++)
                    if (Cells.Contains(new Cell(cell.X + dx, cell.Z + dz, cell.Y + dy)))
                        return true;

        return false;
    }

    /// <summary>
    /// Each connected part of these cells with none of the other's cells beside it:
    /// places the other never gets to, rather than being negotiable overlap. The
    /// steepest rise above the other's floors comes first.
    /// </summary>
    public IReadOnlyList<Cluster> Beyond(Reach other, int around = 3)
    {
        var columns = new Dictionary<(int X, int Z), List<int>>();

        foreach (var cell in other.Cells)
        {
            if (!columns.TryGetValue((cell.X, cell.Z), out var levels))
                columns[(cell.X, cell.Z)] = levels = [];

            levels.Add(cell.Y);
        }

        bool NothingBeside(Cell c) => !ReachableBy(c);

        bool ReachableBy(Cell c)
        {
            for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                    if (columns.TryGetValue((c.X + dx, c.Z + dz), out var levels)
                        && levels.Any(y => Math.Abs(y - c.Y) <= 1))
                        return true;

            return false;
        }

        // How far a cell of ours sits above the nearest floor of the other within
        // the given number of columns around it, or nothing if there is none.
        float? ClosestRise(Cell c)
        {
            float? rise = null;
            var nearest = int.MaxValue;

            for (var dx = -around; dx <= around; dx++)
                for (var dz = -around; dz <= around; dz++)
                {
                    if (!columns.TryGetValue((c.X + dx, c.Z + dz), out var levels))
                        continue;

                    foreach (var y in levels)
                    {
                        var apart = Math.Abs(c.Y - y);

                        if (apart < nearest)
                        {
                            nearest = apart;
                            rise = c.Y - y;
                        }
                    }
                }

            return rise;
        }

        var clusters = new List<Cluster>();
        var seen = new HashSet<Cell>();

        foreach (var start in Cells.Where(NothingBeside).OrderBy(c => c.X).ThenBy(c => c.Z).ThenBy(c => c.Y))
        {
            if (!seen.Add(start))
                continue;

            var cells = new List<Cell>();
            var queue = new Queue<Cell>([start]);

            while (queue.TryDequeue(out var cell))
            {
                cells.Add(cell);

                for (var x = -1; x <= 1; x++)
                    for (var z = -1; z <= 1; z++)
                        for (var y = -1; y <= 1; y++)
                        {
                            var next = cell with { X = cell.X + x, Z = cell.Z + z, Y = cell.Y + y };

                            if (Cells.Contains(next) && NothingBeside(next) && seen.Add(next))
                                queue.Enqueue(next);
                        }
            }

            var top = cells.MaxBy(c => c.Y)!;
            var rises = cells.Select(ClosestRise).Where(r => r.HasValue).Select(r => r!.Value).ToList();

            clusters.Add(new(cells, top, rises.Count > 0 ? rises.Max() : null));
        }

        List<Cluster> ordered = [];
        ordered.AddRange(clusters
            .OrderByDescending(c => c.Rise ?? float.MaxValue)
            .ThenByDescending(c => c.Cells.Count));

        return ordered;
    }

    /// <summary>A cell of integer coordinates, which is how a floor is counted.</summary>
    public readonly record struct Cell(int X, int Z, int Y)
    {
        public static Cell Of(Vector3 p, float size = 1)
            => new((int)MathF.Floor(p.X / size), (int)MathF.Floor(p.Z / size), (int)MathF.Floor(p.Y / size));
    }

    public sealed record Cluster(
        IReadOnlyList<Cell> Cells,
        Cell Top,
        float? Rise);
}
