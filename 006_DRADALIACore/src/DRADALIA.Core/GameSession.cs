using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Cinematics;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Events;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Sky;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core;

/// <summary>What the session's title and pause menu need of the program: its host, the menu's host, the player's
/// settings, where saves go, the held directions, the sounds, and the particles the trek's zone makes.</summary>
public sealed record SessionShell(ITrekHost Host, IPauseMenuHost MenuHost, Settings Player, string Saves, StickRepeat Stick,
    GameAudio? Audio = null, ParticleHead? Particles = null);

/// <summary>
/// One game being played: its state, where it starts, and the trek once it is under way, with the
/// battles and cut-scenes the trek cues; and, given a <see cref="SessionShell"/>, the title, the pause menu and
/// where they lead, the cinematics and the credits. The game's root creates it and steps it once a tick.
/// </summary>
public sealed class GameSession(GameState game, SessionShell? shell = null)
{
    /// <summary>
    /// Null when no shell is given, until BeginTrek hands in a host.
    /// </summary>
    private ITrekHost _host = shell?.Host!;
    private GameAudio? _audio = shell?.Audio;
    private Triggers? _triggers;

    public GameState Game { get; private set; } = game;

    public PluginSet Plugins => Game.Plugins;

    /// <summary>Where the game opens: its save's place, else a new game's.</summary>
    public GameStart Start { get; private set; } = GameStart.For(game);

    /// <summary>Whether a new game begins with its opening: what the plugins' game.started triggers play.</summary>
    public bool Opening { get; set; }

    /// <summary>The title, while it shows.</summary>
    public TitleScreen? Title { get; private set; }

    /// <summary>The cinematic playing over everything else, if any.</summary>
    public CinematicShowing? Cinematic { get; private set; }

    /// <summary>The credits rolling over everything else, if any.</summary>
    public CreditsShowing? Credits { get; private set; }

    /// <summary>The trek's pause menu, given a shell.</summary>
    public PauseMenu? Pause { get; private set; }

    /// <summary>The overworld is the only map set under the open sky.</summary>
    public bool Outdoors => Trek?.Chunks.MapSet.Id == TitleScreen.Overworld;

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
    /// there where the start asks it, and the camera behind; given a shell, its pause menu, and a new game's opening.</summary>
    public TrekLoop BeginTrek(ITrekHost host, GameAudio? audio = null)
    {
        (_host, _audio) = (host, audio);
        var world = new CollisionWorld();
        var chunks = new ChunkStreamer(Plugins, Game, world, Start.Set);
        ChunkEntry entry = Start.Set.Chunks.FirstOrDefault(c => c.Name == Start.Chunk)
            ?? throw new InvalidDataException($"{Start.Set.Id} has no chunk {Start.Chunk}.");
        Vector3 at = chunks.Origin(entry) + Start.Local;
        // Streamed in before the party is set down, so the ground under the start is in the
        // collision world.
        chunks.Update(at);
        if (Start.SetDown) at = Body.SetDown(world, at, PlayerMotion.Radius, Game.Random.World).At;
        var player = new PlayerMotion(at, Start.Heading);
        var camera = new FollowCamera(at, Start.Heading);
        Trek = new TrekLoop(Game, host, new ZoneEngine(Game, chunks, audio, shell?.Particles), player, camera);
        Trek.Begin();
        // The lambda reads Trek when it is called, so it always asks the current trek.
        if (shell is { } s) Pause = new PauseMenu(Game, s.Player, s.Saves, () => (Trek.Here().Item1, Outdoors), s.MenuHost, s.Stick);
        // Fired only after the trek and its pause menu exist, because a trigger may cue a
        // cut-scene onto the trek.
        if (Opening && Game.StartsAsNewGame) Fire(GameEvents.GameStarted, null);
        return Trek;
    }

    /// <summary>Shows the title (after its intro cards when <paramref name="cards"/>) in place of any trek.</summary>
    public void ShowTitle(bool cards)
    {
        // The stage, trek and pause menu are freed first, so the title shows over nothing.
        EndTrek();
        // Needs a shell; without one the shell! reads throw.
        Title = new TitleScreen(Game, () => new SystemMenu(Plugins, shell!.Player, Game.Party, shell.Saves, screen: () => shell.MenuHost.Screen, title: true),
            sound => _audio?.Play(sound), cards, skippable: true, place: 0);
    }

    /// <summary>Plays <paramref name="record"/> over everything; one from the pause menu's theatre goes back to it.</summary>
    public void Play(CinematicRecord record, bool fromTheatre = false) =>
        Cinematic = new(new CinematicPlayer(record, Trek?.Game.Party.Members.FirstOrDefault()?.Name ?? ""), fromTheatre);

    /// <summary>Rolls the plugins' credits over everything (the ending's cannot be skipped); the menu's go back to it.</summary>
    public void Roll(bool ending, bool fromMenu = false)
    {
        // Without a credits record nothing rolls; only the first record is used, laid out in font
        // 0.
        if (Plugins.All<CreditsRecord>().FirstOrDefault() is not { } credits) return;
        var font = new TextLayout(Plugins.Get<FontRecord>(RecordId.Decimal("font", 0)));
        Credits = new(new CreditsRoll(credits, font.LineHeight(), SkyBackdrop.ScreenLines, ending), fromMenu);
    }

    /// <summary>Cues <paramref name="script"/> to play as a cut-scene: on <paramref name="stage"/>, else on the stage of a map
    /// object that plays it, else where the party stands.</summary>
    public void CueCutScene(RecordId script, ChunkRef? stage = null)
    {
        var dialogue = Plugins.Get<DialogueRecord>(script);
        // The first map object that plays this script and gives a launch sets the stage; failing
        // that, the party's place does.
        Trek!.Cue(stage is null ? Plugins.All<MapRecord>().SelectMany(m => m.Objects.OfType<DialogueObject>().Where(o => o.Script == script)
                .Select(o => CutSceneLaunch.Of(dialogue, o, MapRecord.VoxelId(m.Id, o.Index)))).FirstOrDefault(l => l is not null)
                ?? new(dialogue, new ScriptStart(), Trek.Here().Item1)
            : new(dialogue, new ScriptStart(), stage));
    }

    /// <summary>Cues a fight against <paramref name="foe"/> where the party stands, on an arena of the ground there.</summary>
    public void CueBattle(RecordId foe)
    {
        var (place, terrain) = Trek!.Here();
        // No arena is set, so BeginBattle chooses one of the terrain's.
        Trek.CueBattle(BattleSetup.Scripted([foe], 0, 0, 0, canFlee: true, flag: null) with { Arena = null, Place = place, Terrain = terrain });
    }

    /// <summary>Takes over what the session shows itself: the pause menu's windows, a cinematic, the credits, a game loaded
    /// and the title; false for the rest, which stay the host's.</summary>
    public bool Take(Transition next)
    {
        switch (next)
        {
            case Transition.OpenLoot loot: Pause?.OpenLoot(loot.Loot, loot.Gold); break;
            case Transition.OpenShop shop: Pause?.OpenShop(shop.Shop); break;
            case Transition.OpenTraining training: Pause?.OpenTraining(training.Trainer); break;
            case Transition.OpenMenu menu: Pause?.Open(menu.Tab); break;
            case Transition.PostBattle won: Pause?.OpenPostBattle(won.Spoils); break;
            case Transition.PlayCinematic play: Play(play.Cinematic); break;
            case Transition.PlayCredits credits: Roll(credits.Ending); break;
            case Transition.LoadGame load: Leave(PauseExit.LoadFrom(load.Path)); break;
            case Transition.ToTitle: Leave(PauseExit.ToTitle); break;
            default: return false;
        }
        return true;
    }

    /// <summary>One tick: a cinematic, the credits, the title or the open pause menu steps (and what it leaves to follows),
    /// else the play time counts, and the cut-scene or the battle under way steps, else the trek
    /// on the player's input; a cut-scene or battle the trek cued begins, and one that ends hands back to the trek.
    /// <paramref name="bodies"/> and <paramref name="actors"/> answer the combatants' and actors' animations
    /// (none where they have no view), <paramref name="fx"/> shows the spells, <paramref name="scroll"/> is how far the
    /// pause menu's scroll has played of its length.</summary>
    public SessionStep Step(Func<PlayerInput> input, Func<Combatant, IActorMotion>? bodies = null,
        Func<CutSceneActor, IActorMotion>? actors = null, ISpellFxHost? fx = null, (int Frame, int Length) scroll = default)
    {
        // Each cover below hides everything under it in this order: cinematic, credits, title,
        // open pause menu.
        if (Cinematic is { } showing)
        {
            showing.Player.Step();
            if (!showing.Player.Ended) return SessionStep.Cinematic;
            Cinematic = null;
            // One played from the theatre goes back to it and fires no trigger.
            if (showing.FromTheatre) Pause?.OpenTheatre();
            else Fire(GameEvents.CinematicEnded, showing.Record.Id);
            return Over(SessionStep.Cinematic);
        }
        if (Credits is { } credits)
        {
            credits.Roll.Step();
            if (!credits.Roll.Ended) return SessionStep.Credits;
            Credits = null;
            if (credits.FromMenu) Pause?.Open(PauseTab.System);
            return Over(SessionStep.Credits);
        }
        if (Title is { } title)
        {
            title.Step(shell!.Stick.Held);
            // The title is cleared before Leave, so Leave may show a new title or begin a game.
            if (title.TakeExit() is { } left) { Title = null; Leave(left); }
            return SessionStep.Title;
        }
        if (Pause is { IsOpen: true } pause)
        {
            // Held until the menu hands back an exit.
            if (pause.Step(scroll.Frame, scroll.Length) is not { } exit) return SessionStep.Held;
            Leave(exit);
            return SessionStep.MenuClosed;
        }
        if (Trek is null) return SessionStep.Held;
        // Play time counts only when nothing covers the trek.
        Game.CountTick();
        if (CutScene is { } scene)
        {
            // A terrain that cannot be found draws the sky; without actors every motion asked for
            // is null.
            scene.Tick(Stage!, Game.Terrain(scene.Stage.Chunk.Terrain)?.SkyDrawn ?? true, actors ?? (_ => null!));
            if (!scene.Over) return SessionStep.CutScene;
            EndCutScene(scene);
            return SessionStep.CutSceneOver;
        }
        if (Battle is { } battle)
        {
            switch (battle.Tick(Stage!, Game.Terrain(battle.Arena.Chunk.Terrain)?.SkyDrawn ?? true, bodies ?? (_ => null!), input, fx!))
            {
                // With a pause menu the battle pauses inside it; otherwise the host is told to
                // pause it.
                case BattleStep.Paused paused when Pause is { } menu:
                    menu.OpenCombat(paused.PartyTab, paused.CanFlee, CombatPause.For(battle));
                    return SessionStep.Combat;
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
        // The trek steps only when no cut-scene or battle is under way.
        return Trek.Tick(input) switch
        {
            TrekStep.Frozen => SessionStep.Frozen,
            TrekStep.CutScene => BeginCutScene(),
            TrekStep.Battle => BeginBattle(),
            _ => SessionStep.Trek,
        };
    }

    /// <summary>A button: Accept or Start skips a cinematic or the credits; else to the title, the open pause menu, the
    /// cut-scene or the battle under way, else to the trek, whose Start opens the pause menu.</summary>
    public PressOutcome Press(MenuAction action, bool keyboard = false)
    {
        static PressOutcome Took(bool taken) => taken ? PressOutcome.Taken : PressOutcome.Ignored;
        bool skip = action is MenuAction.Accept or MenuAction.Start;
        if (Cinematic is { } showing) { if (skip) showing.Player.Skip(); return Took(skip); }
        if (Credits is { } credits) { if (skip) credits.Roll.Skip(); return Took(skip); }
        if (Title is { } title) return Took(title.Press(action, keyboard));
        if (Pause is { IsOpen: true } pause) return Took(pause.Press(action, keyboard));
        var outcome = CutScene is { } scene ? Took(scene.Press(action)) : Battle is { } battle ? Took(battle.Press(action))
            : Trek?.Press(action) ?? PressOutcome.Ignored;
        // Without a shell there is no pause menu, and nothing opens.
        if (outcome == PressOutcome.MenuOpened) Pause?.Open();
        return outcome;
    }

    /// <summary>The pause menu (or the title's menu) has closed: where it leaves to follows. A paused battle goes on, or is
    /// fled where the menu said to flee; a game is loaded or begun, a cinematic or the credits play, or the title shows.</summary>
    public void Leave(PauseExit exit)
    {
        switch (exit.Code)
        {
            // A load with no save path, like a theatre exit with no cinematic, falls through to
            // the log below.
            case PauseExitCode.Load when exit.SavePath is { } path: Begin(GameState.Load(Plugins, SaveFile.Read(path))); break;
            case PauseExitCode.NewGame:
                var game = GameState.NewGame(Plugins);
                // The name given replaces the new leader's.
                if (exit.Name is { } name && game.Party.Members.FirstOrDefault() is { } leader) leader.Name = name;
                Begin(game);
                break;
            case PauseExitCode.Theatre when exit.Cinematic is { } cinematic: Play(cinematic, fromTheatre: true); break;
            case PauseExitCode.Credits: Roll(ending: false, fromMenu: true); break;
            case PauseExitCode.ToTitle: ToTitle(); break;
            case PauseExitCode.Quit: _host.Transition(new Transition.Quit()); break;
            // Both resume a paused battle, and Flee flees it; with no battle nothing happens.
            case PauseExitCode.Close or PauseExitCode.Flee: Battle?.Unpause(exit.Code == PauseExitCode.Flee); break;
            case PauseExitCode.Camp: Trek?.Camp(); break;
            case PauseExitCode.Help: Trek?.ShowBackdrop(Plugins.Get<DialogueRecord>(SystemMenu.HelpScript)); break;
            default: _host.Log($"The game doesn't show {exit.Code} yet."); break;
        }
    }

    /// <summary>A cinematic or the credits are over: with no trek or title under them, the title shows.</summary>
    private SessionStep Over(SessionStep step)
    {
        // The title shows only when nothing else lies under the cover that ended.
        if (Trek is null && Title is null) ToTitle();
        return step;
    }

    private void ToTitle()
    {
        // A fresh game replaces the state, so the title opens on a clean game.
        Game = GameState.NewGame(Plugins);
        ShowTitle(cards: false);
    }

    /// <summary>Opens the trek over <paramref name="game"/> in place of the one before.</summary>
    private void Begin(GameState game)
    {
        // The old trek is freed before Game is swapped, while it still belongs to the old state.
        EndTrek();
        (Game, Start) = (game, GameStart.For(game));
        BeginTrek(_host, _audio);
    }

    private void EndTrek()
    {
        // The stage is streamed over the trek's world, so it is freed before the trek.
        if (Stage is not null) Unstage();
        Trek?.Free();
        Pause?.CloseNow();
        (Trek, Battle, CutScene, Pause) = (null, null, null, null);
    }

    /// <summary>Fires the plugins' triggers on <paramref name="name"/> and takes over as the first that asks to: a cinematic,
    /// a map object's cut-scene or the credits; the game over goes back to the title.</summary>
    private void Fire(string name, RecordId? subject)
    {
        // The triggers are built once, on the first fire, and kept for the session.
        switch ((_triggers ??= new Triggers(Plugins)).Fire(Game, name, subject, _host.Warn, _host))
        {
            case TriggerEffect.Cinematic play: Play(Plugins.Get<CinematicRecord>(play.Play)); break;
            // Only a script whose map object is a dialogue object can be cued.
            case TriggerEffect.Script { From: var from } when MapRecord.Find(Plugins, from) is DialogueObject o:
                if (CutSceneLaunch.Of(Plugins, o, from) is { } launch) Trek?.Cue(launch);
                break;
            case TriggerEffect.Credits credits: Roll(credits.Ending); break;
            case TriggerEffect.GameOver: ToTitle(); break;
        }
    }

    /// <summary>Takes the cued cut-scene from the trek and plays it on its stage, streamed in around the stage's chunk.</summary>
    private SessionStep BeginCutScene()
    {
        var launch = Trek!.BeginCutScene();
        // A stage no plugin has is warned of, and the trek resumes without a cut-scene.
        if (CutSceneStage.For(Plugins, launch.Stage, Trek.Zone.World) is not { } stage)
        {
            _host.Warn($"{launch.Script.Id} plays on {launch.Stage}, which no plugin has.");
            Trek.Resume();
            return SessionStep.Trek;
        }
        // The stage exists before the cut-scene, so its camera can be set on it.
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
        // Cleared before the ending is carried out, so the trek is no longer under a cut-scene.
        CutScene = null;
        Unstage();
        Trek!.Zone.Sky.CutScene = false;
        foreach (var problem in scene.Problems) _host.Warn(problem);
        Trek.Resume();
        if (scene.Runner.Ending is { } ending)
            Trek.CarryOut(Transition.AfterScript(Game, ending, ending.Speaker, Trek.Here()));
        // Fired last, so its triggers find the trek resumed and the ending carried out.
        Fire(GameEvents.ScriptEnded, scene.Runner.Script.Id);
    }

    /// <summary>Takes the cued battle from the trek and begins it on its arena (the setup's, else one of the terrain's), streamed in.</summary>
    private SessionStep BeginBattle()
    {
        var setup = Trek!.BeginBattle();
        // The arena is drawn with the combat random; with none, the trek resumes as after a
        // flight.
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
        // Cleared first, so nothing steps a battle that is being left.
        Battle = null;
        battle.Leave();
        Unstage();
        foreach (var problem in battle.Problems) _host.Warn(problem);
        Trek!.Resume(fled: outcome == BattleOutcome.Fled);
        // A loss with a game over plays its script on the first chunk of its map; with no such
        // chunk, where the party stands.
        if (outcome == BattleOutcome.Won)
            _host.Transition(new Transition.PostBattle(battle.Spoils));
        else if (outcome == BattleOutcome.Lost && Plugins.Singleton<CombatRecord>().GameOver is { } over)
            CueCutScene(over.Script, Plugins.All<MapSetRecord>().SelectMany(set => set.Chunks.Where(c => c.Map == over.Map)
                .Select(c => (ChunkRef?)new ChunkRef(set.Id, c.Row, c.Column))).FirstOrDefault());
    }

    /// <summary>A zone over the trek's world for <paramref name="set"/>, streamed in around the middle of the chunk at <paramref name="origin"/>.</summary>
    private ZoneEngine StageAt(MapSetRecord set, Vector3 origin)
    {
        var zone = Trek!.Zone.Stage(set);
        // Around the chunk's middle: a cell size of 64 streams in around origin plus (32, 0, 32).
        zone.Chunks.Update(origin + new Vector3(set.CellSize / 2f, 0, set.CellSize / 2f));
        return zone;
    }

    private void Unstage()
    {
        // Throws when there is no stage; every caller checks for one first.
        Stage!.Free();
        Stage = null;
    }
}
