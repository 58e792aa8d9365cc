using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core;

/// <summary>
/// One game being played: its state, where it starts, and the trek once it is under way, with the
/// battles and cut-scenes the trek cues. The game's root creates it and steps it once a tick.
/// </summary>
public sealed class GameSession(GameState game)
{
    private ITrekHost _host = null!;

    public GameState Game { get; } = game;

    public PluginSet Plugins => Game.Plugins;

    /// <summary>Where the game opens: its save's place, else a new game's.</summary>
    public GameStart Start { get; } = GameStart.For(game);

    /// <summary>The trek, once <see cref="BeginTrek"/> has opened it.</summary>
    public TrekLoop? Trek { get; private set; }

    /// <summary>The battle being fought, from the tick it begins (<see cref="SessionStep.BattleCued"/>) to the tick it ends.</summary>
    public Battle? Battle { get; private set; }

    /// <summary>The cut-scene being played, from the tick it begins (<see cref="SessionStep.CutSceneCued"/>) to the tick it ends.</summary>
    public CutScene? CutScene { get; private set; }

    /// <summary>The zone the battle's arena or the cut-scene's stage is streamed into, over the trek's world.</summary>
    public ZoneEngine? Stage { get; private set; }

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
        _host = host;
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

    /// <summary>One tick: the play time counts, and the cut-scene or the battle under way steps, else the trek
    /// on the player's input; a cut-scene or battle the trek cued begins, and one that ends hands back to the trek.
    /// <paramref name="bodies"/> and <paramref name="actors"/> answer the combatants' and actors' animations
    /// (none where they have no view), <paramref name="fx"/> shows the spells.</summary>
    public SessionStep Step(Func<PlayerInput> input, Func<Combatant, IActorMotion>? bodies = null,
        Func<CutSceneActor, IActorMotion>? actors = null, ISpellFxHost? fx = null)
    {
        if (Trek is null) return SessionStep.Held;
        Game.CountTick();
        if (CutScene is { } scene)
        {
            scene.Tick(Stage!, Game.Terrain(scene.Stage.Chunk.Terrain)?.SkyDrawn ?? true, actors ?? (_ => null!));
            if (!scene.Over) return SessionStep.CutScene;
            EndCutScene(scene);
            return SessionStep.CutSceneOver;
        }
        if (Battle is { } battle)
        {
            switch (battle.Tick(Stage!, Game.Terrain(battle.Arena.Chunk.Terrain)?.SkyDrawn ?? true, bodies ?? (_ => null!), input, fx!))
            {
                case BattleStep.Paused paused:
                    _host.Transition(new Transition.PauseBattle(paused.PartyTab, paused.CanFlee));
                    return SessionStep.Combat;
                case BattleStep.Ended ended:
                    EndBattle(battle, ended.Outcome);
                    return SessionStep.CombatOver;
                default:
                    return SessionStep.Combat;
            }
        }
        return Trek.Tick(input) switch
        {
            TrekStep.Frozen => SessionStep.Frozen,
            TrekStep.CutScene => BeginCutScene(),
            TrekStep.Battle => BeginBattle(),
            _ => SessionStep.Trek,
        };
    }

    /// <summary>A button: to the cut-scene or the battle under way, else to the trek.</summary>
    public PressOutcome Press(MenuAction action) =>
        CutScene is { } scene ? (scene.Press(action) ? PressOutcome.Taken : PressOutcome.Ignored)
        : Battle is { } battle ? (battle.Press(action) ? PressOutcome.Taken : PressOutcome.Ignored)
        : Trek?.Press(action) ?? PressOutcome.Ignored;

    /// <summary>The pause menu a paused battle opened has closed: the battle goes on, or is fled where the menu said to flee.</summary>
    public void MenuClosed(PauseExit exit) => Battle?.Unpause(exit.Code == PauseExitCode.Flee);

    /// <summary>Takes the cued cut-scene from the trek and plays it on its stage, streamed in around the stage's chunk.</summary>
    private SessionStep BeginCutScene()
    {
        var launch = Trek!.BeginCutScene();
        if (CutSceneStage.For(Plugins, launch.Stage, Trek.Zone.World) is not { } stage)
        {
            _host.Warn($"{launch.Script.Id} plays on {launch.Stage}, which no plugin has.");
            Trek.Resume();
            return SessionStep.Trek;
        }
        Stage = StageAt(stage.Set, stage.Origin);
        CutScene = new CutScene(Game, launch.Script, launch.Start, stage, _host) { Movement = Trek.Player.Movement };
        Stage.Camera = CutScene.Camera;
        Trek.Zone.Sky.CutScene = true;
        CutScene.Start();
        return SessionStep.CutSceneCued;
    }

    /// <summary>The cut-scene is over: its problems are told, the trek picks up again and what the script's ending owes is carried out.</summary>
    private void EndCutScene(CutScene scene)
    {
        CutScene = null;
        Unstage();
        Trek!.Zone.Sky.CutScene = false;
        foreach (var problem in scene.Problems) _host.Warn(problem);
        Trek.Resume();
        if (scene.Runner.Ending is { } ending)
            Trek.CarryOut(Transition.AfterScript(Game, ending, ending.Speaker, Trek.Here()));
    }

    /// <summary>Takes the cued battle from the trek and begins it on its arena (the setup's, else one of the terrain's), streamed in.</summary>
    private SessionStep BeginBattle()
    {
        var setup = Trek!.BeginBattle();
        if ((setup.Arena ?? setup.ChooseArena(Plugins, Game.Random.Combat)) is not { } number || Arena.For(Plugins, number) is not { } arena)
        {
            _host.Warn($"No arena stands for the battle at {setup.Place}.");
            Trek.Resume(fled: true);
            return SessionStep.Trek;
        }
        Stage = StageAt(arena.Set, arena.Origin);
        Stage.RequestMusic(arena.Chunk);
        Battle = Battle.Begin(Game, setup, arena, Stage.World);
        Battle.Movement = Trek.Player.Movement;
        Stage.Camera = Battle.Camera;
        return SessionStep.BattleCued;
    }

    /// <summary>The battle is over: it is left, its problems are told and the trek picks up again, back where the
    /// party stood before a flight; a win opens the post-battle menu on what it earned.</summary>
    private void EndBattle(Battle battle, BattleOutcome outcome)
    {
        Battle = null;
        battle.Leave();
        Unstage();
        foreach (var problem in battle.Problems) _host.Warn(problem);
        Trek!.Resume(fled: outcome == BattleOutcome.Fled);
        if (outcome == BattleOutcome.Won)
            _host.Transition(new Transition.PostBattle(battle.Spoils));
    }

    /// <summary>A zone over the trek's world for <paramref name="set"/>, streamed in around the middle of the chunk at <paramref name="origin"/>.</summary>
    private ZoneEngine StageAt(MapSetRecord set, Vector3 origin)
    {
        var zone = Trek!.Zone.Stage(set);
        zone.Chunks.Update(origin + new Vector3(set.CellSize / 2f, 0, set.CellSize / 2f));
        return zone;
    }

    private void Unstage()
    {
        Stage!.Free();
        Stage = null;
    }
}
