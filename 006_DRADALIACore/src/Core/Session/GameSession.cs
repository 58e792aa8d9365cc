using System.Numerics;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Trek;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core;

/// <summary>
/// One game being played: its state, where it starts, and the trek once it is under way. The
/// game's root creates it and steps it once a tick.
/// </summary>
public sealed class GameSession(GameState game)
{
    public GameState Game { get; } = game;

    public PluginSet Plugins => Game.Plugins;

    /// <summary>Where the game opens: its save's place, else a new game's.</summary>
    public GameStart Start { get; } = GameStart.For(game);

    /// <summary>The trek, once <see cref="BeginTrek"/> has opened it.</summary>
    public TrekLoop? Trek { get; private set; }

    /// <summary>The plugins' new game: where it begins, its leader and its gold.</summary>
    public static NewGameRecord NewGame(PluginSet plugins) => plugins.Singleton<NewGameRecord>();

    /// <summary>Where <paramref name="start"/> puts the party: its map set, the chunk by name, and the place within it.</summary>
    public static (MapSetRecord Set, string Chunk, Vector3 Local) Arrival(PluginSet plugins, NewGameRecord start)
    {
        MapSetRecord set = plugins.Get<MapSetRecord>(start.Chunk.MapSet);
        ChunkEntry chunk = set.Chunk(start.Chunk.Row, start.Chunk.Column)
            ?? throw new InvalidDataException($"{set.Id} has no chunk {start.Chunk.Row},{start.Chunk.Column}, where a new game arrives.");
        return (set, chunk.Name, new Vector3(start.Position.X, start.Height, start.Position.Y));
    }

    /// <summary>Opens the trek at <see cref="Start"/>: the chunks streamed in around it, the party set down
    /// there where the start asks it, and the camera behind.</summary>
    public TrekLoop BeginTrek(ITrekHost host, GameAudio? audio = null)
    {
        var world = new CollisionWorld();
        var chunks = new ChunkStreamer(Plugins, Game, world, Start.Set);
        ChunkEntry entry = Start.Set.Chunks.FirstOrDefault(c => c.Name == Start.Chunk)
            ?? throw new InvalidDataException($"{Start.Set.Id} has no chunk {Start.Chunk}.");
        Vector3 at = chunks.Origin(entry) + Start.Local;
        chunks.Update(at);
        if (Start.SetDown) at = Body.SetDown(world, at, PlayerMotion.Radius, Game.Random.World).At;
        var player = new PlayerMotion(at, Start.Heading);
        var camera = new FollowCamera(at, Start.Heading);
        Trek = new TrekLoop(Game, host, new ZoneEngine(Game, chunks, audio), player, camera);
        Trek.Begin();
        return Trek;
    }

    /// <summary>One tick: the play time counts, and the trek steps on the player's input.</summary>
    public SessionStep Step(Func<PlayerInput> input)
    {
        if (Trek is null) return SessionStep.Held;
        Game.CountTick();
        return Trek.Tick(input) switch
        {
            TrekStep.Frozen => SessionStep.Frozen,
            TrekStep.CutScene => SessionStep.CutSceneCued,
            TrekStep.Battle => SessionStep.BattleCued,
            _ => SessionStep.Trek,
        };
    }
}
