/*
 * Runs the game inside the Godot scene tree. _Ready reads the command line, loads the plugins and
 * settings, and builds the game state from a save or a new game. It wraps that state in a
 * GameSession and then either shows the title or begins the trek's views. Each physics tick steps
 * the session with freshly read input and refreshes the title, cinematic and credits layers. On
 * that tick it also rebuilds the trek's views when the session's trek changes, or stages, syncs
 * and unstages battle and cut-scene views by the step the session reports. Settings changes run
 * through Apply into the engine and any live views, and _Process feeds the game's rendered audio
 * to a streaming speaker.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Cinematics;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Controls;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Scenes;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;
using DRADALIA.Views;
using Numerics = System.Numerics;

namespace DRADALIA.Game;

/// <summary>
/// The game's root: reads the command line, loads the installed plugins, opens the game's session and
/// builds the views over it, then steps the session and its views once a tick.
/// </summary>
public partial class GameRoot : Node, ITrekHost, IPauseMenuHost, ICombatHost
{
    /// <summary>The editor's program, beside the game's; the editor's AppLauncher.LaunchGame starts "DRADALIA" beside itself.</summary>
    public const string EditorProgram = "DRADALIA Editor";

    /// <summary>What the editor is started with from here; the editor's AppLauncher.StartedFromGame reads it.</summary>
    public static readonly string[] FromGame = ["--from", "game"];

    /// <summary>A mouse's drag, in pixels, as a stick's push.</summary>
    private const float DragPerPixel = 0.02f;

    /// <summary>
    /// Parsed launch switches, read again later for view overrides, point lights, spell effects and
    /// the screenshot timing in Shoot.
    /// </summary>
    private LaunchOptions _options = null!;
    private PluginSet _plugins = null!;
    /// <summary>
    /// The stored settings; every change is saved to disk at once by the handler set up in _Ready.
    /// </summary>
    private Settings _player = null!;
    private LaunchSettings _launch = null!;
    /// <summary>
    /// The settings in effect: the stored ones with the launch switches layered over them, rebuilt
    /// by each Apply; everything else reads these rather than _player.
    /// </summary>
    private Settings _settings = null!;
    /// <summary>
    /// Rebuilt by Apply from the object distance and nearest detail; passed to every chunk fade and
    /// body draw.
    /// </summary>
    private ObjectDistance _range = null!;
    private GameAudio _audio = null!;
    private Models _models = null!;
    private ParticlesView _particles = null!;
    /// <summary>
    /// One builder shared by the trek's chunk streamer, disposed in _ExitTree after that streamer
    /// discards its chunks.
    /// </summary>
    private readonly ChunkBuilder _builder = new();
    /// <summary>
    /// Shared by the menu stick and the session shell, so both see the same repeat state.
    /// </summary>
    private readonly StickRepeat _repeat = new();
    private readonly MenuStick _stick = new();
    private readonly FrameLimiter _limiter = new();
    /// <summary>
    /// Plays a generator stream whose buffer _Process refills every frame.
    /// </summary>
    private readonly AudioStreamPlayer _speaker = new() { Name = "Speaker" };
    private TitleLayer _titleLayer = null!;
    private CinematicLayer _cinematicLayer = null!;
    private CreditsLayer _creditsLayer = null!;
    /// <summary>
    /// Physics ticks counted so far, compared by Shoot against the number of ticks due.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Menu actions from --press, fed to the session one per physics tick before it steps.
    /// </summary>
    private readonly Queue<MenuAction> _presses = [];

    // The session, and what its layers show: the title, a cinematic or the credits over whatever else.
    private GameSession? _session;
    /// <summary>
    /// The title, cinematic and credits seen on the previous tick; Layers compares them by
    /// reference to spot starts and ends.
    /// </summary>
    private TitleScreen? _title;
    private CinematicShowing? _cinematic;
    private CreditsShowing? _credits;

    // The trek the views are over, and the views.
    private TrekLoop? _trek;
    /// <summary>
    /// Parent of the trek's 3D nodes; a battle's or cut-scene's stage is added under it, so freeing
    /// it also frees any stage.
    /// </summary>
    private Node? _world;
    private CanvasLayer? _trekUi;
    private ColorRect _fade = null!;
    private CameraRig _camera = null!;
    private SkyView _sky = null!;
    private ChunkStreamerView _chunks = null!;
    private Player _hero = null!;
    private UiScreen _screen = null!;
    private HudView _hud = null!;
    private TrekPopupView _popup = null!;
    private ConversationBoxView _conversation = null!;
    private BackdropPageView _backdrop = null!;
    private CombatGuiView _combatGui = null!;
    /// <summary>
    /// Null while no trek is shown; Apply, _PhysicsProcess and Shoot rely on that to skip the pause
    /// screen.
    /// </summary>
    private PauseMenuView? _pauseView;

    // The views over the session's battle or cut-scene, on its stage; freed when it ends.
    private Node3D? _stage;
    private ChunkStreamerView? _stageChunks;
    private SpellFxView? _fx;
    private CombatNumbersView? _numbers;
    private MissileView? _missile;
    private CombatRingView? _ring;
    private AimMarkerView? _aim;
    /// <summary>
    /// Views for the battle's combatants, added and pruned by Sync(Battle) and emptied by Unstage
    /// once the stage's nodes are queued for freeing.
    /// </summary>
    private readonly Dictionary<Combatant, CombatantView> _combatants = [];
    private readonly Dictionary<CutSceneActor, CutSceneActorView> _actors = [];

    public override void _Ready()
    {
        Name = "DRADALIA";
        // Godot hands over only the arguments after "--", so the engine's own switches never reach
        // the parser.
        _options = LaunchOptions.Parse(OS.GetCmdlineUserArgs());
        // Roots the plugins, settings and saves folders at the executable's own folder.
        DataPaths.UseAppFolder(Path.GetDirectoryName(OS.GetExecutablePath())!);
        // A message here means the plugins can't be loaded, so setup stops before any field is set
        // and the editor is started instead.
        if (BasePlugin.Diagnose(DataPaths.Plugins) is { } missing)
        {
            GD.PrintErr(missing);
            HandOver();
            return;
        }
        _plugins = PluginSet.LoadInstalled(DataPaths.Plugins);
        _player = Settings.Load(DataPaths.Settings);
        _launch = new LaunchSettings(_options, _player);
        // Any change is saved, passed to the launch settings, and pushed into the engine by Apply,
        // in that order, so Apply reads the updated launch layer.
        _player.Changed += _ =>
        {
            _player.Save(DataPaths.Settings);
            _launch.Changed(_player);
            Apply();
        };
        // Audio starts silent; its settings are first assigned in Apply.
        _audio = GameAudio.Silent(_plugins);
        _models = new Models(_plugins);
        // A single particles view is made and also stored on the models, so spell effects and
        // weather share it; its pool is sized by the weather's capacity.
        AddChild(_models.Particles = _particles = new ParticlesView(_plugins, new ParticleHead(capacity: WeatherParticles.PoolCapacity)));
        _stick.Repeat = _repeat;
        // The generator is given its stream and started at once, so _Process finds a generator
        // playback from the first frame.
        _speaker.Stream = new AudioStreamGenerator { MixRate = 44095 };
        AddChild(_speaker);
        _speaker.Play();
        AddChild(_limiter);
        AddChild(_titleLayer = new TitleLayer(_plugins, _models));
        AddChild(_cinematicLayer = new CinematicLayer(_plugins, _models, _audio));
        AddChild(_creditsLayer = new CreditsLayer(_plugins));
        // The two fly actions are added to the input map when absent, so bindings and input
        // queries on them find an action.
        foreach (var fly in new[] { "fly_up", "fly_down" })
            if (!InputMap.HasAction(fly)) InputMap.AddAction(fly);

        // The time of day, flags and forced weather are set on the state before the session wraps
        // it.
        var game = _options.Save is { } save ? GameState.Load(_plugins, SaveFile.Read(save)) : GameState.NewGame(_plugins);
        _options.SetTimeOfDay(game);
        _options.SetFlags(game);
        if (_options.Weather is { } weather) LaunchOptions.ForceWeather(game, weather);
        // Default set, chunk and spot come from the arrival of a fresh new game; each can be
        // overridden. For example, --at with three numbers replaces the arrival's local position,
        // and without it the arrival's spot is kept; yaw defaults to 0.
        if (_options.PlacesPlayer)
        {
            var (set, chunk, local) = GameSession.Arrival(_plugins, GameSession.NewGame(_plugins));
            // The set number is turned into a decimal mapset id and looked up among the plugins.
            if (_options.Set is { } number) set = _plugins.Get<MapSetRecord>(RecordId.Decimal("mapset", number));
            var at = _options.At is [var x, var y, var z] ? new Numerics.Vector3(x, y, z) : local;
            game.Place = new SavePlace(set.Id, _options.Chunk ?? chunk, at, GameStart.Facing(_options.Yaw ?? 0));
        }
        // The session gets this object as both its trek and pause hosts, plus the stored settings,
        // the saves folder, the shared stick repeat, the audio and the particle head.
        var session = _session = new GameSession(game, new SessionShell(this, this, _player, DataPaths.Saves, _repeat, _audio, _particles.Head))
            { Opening = _options.PlaysOpening };
        // The title and an immediate trek are exclusive; only the trek branch can cue a cut-scene
        // or a battle.
        if (_options.ShowsTitle) session.ShowTitle(_options.TitleCards);
        else
        {
            Begin(session.BeginTrek(this, _audio));
            if (_options.CutScene is { } scene) session.CueCutScene(scene);
            // The foe is parsed as a record id first, otherwise read as a hex number for an entity
            // id; text that is neither makes Convert.ToInt32 throw.
            if (_options.Battle is { } foe) session.CueBattle(RecordId.TryParse(foe, out var id) ? id : RecordId.Hex("entity", Convert.ToInt32(foe, 16)));
        }
        // The tab name is matched case-insensitively and only opens when the session has a pause
        // menu; an unknown name makes Enum.Parse throw.
        if (_options.Menu is { } tab) session.Pause?.Open(Enum.Parse<PauseTab>(tab, true));
        if (_options.Cinematic is { } cinematic) session.Play(_plugins.Get<CinematicRecord>(RecordId.Parse(cinematic)));
        // Comma-separated names, each trimmed and matched case-insensitively; with no --press
        // nothing is queued.
        foreach (var press in _options.Press?.Split(',') ?? []) _presses.Enqueue(Enum.Parse<MenuAction>(press.Trim(), true));
        // Applied last so the title, cinematic and credits screens created above take the UI
        // settings too.
        Apply();
        // Line-based world scaling depends on the window's height, so every resize recomputes it.
        GetViewport().SizeChanged += Render;
    }

    public override void _ExitTree()
    {
        // The chunk view discards its chunks before the shared builder is disposed, and the models
        // go last.
        _chunks?.Discard();
        _builder.Dispose();
        _models?.Dispose();
    }

    /// <summary>The import is missing: the editor beside the game opens on its import page, and the game ends.</summary>
    private void HandOver()
    {
        // On Windows the editor's executable name takes ".exe".
        string editor = Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath())!,
            OS.GetName() == "Windows" ? EditorProgram + ".exe" : EditorProgram);
        // "--" comes first so the editor receives FromGame as its own user arguments; a negative
        // process id means the start failed, which is only logged.
        if (OS.CreateProcess(editor, ["--", .. FromGame]) < 0) GD.PrintErr($"Couldn't start {editor}.");
        // Stops processing, so no tick runs against the session and views that were never set up,
        // while the tree quits with exit code 1.
        ProcessMode = ProcessModeEnum.Disabled;
        GetTree().Quit(1);
    }

    /// <summary>The player's settings with the run's own switches over them, put into the engine and the views.</summary>
    private void Apply()
    {
        // The effective settings are rebuilt from scratch each time, so a switch from the command
        // line keeps overriding the stored value.
        _settings = _launch.Over(_player);
        _range = new ObjectDistance(_settings.ObjectDistance, _settings.NearestDetail);
        _audio.Settings = _launch.Session(_player);
        // A negative limit is clamped to 0.
        _limiter.Limit = Math.Max(_settings.FrameRateLimit, 0);
        DisplayServer.WindowSetVsyncMode(_settings.VSync ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled);
        // Fullscreen wins over maximized; an explicit size is set only in a plain window and only
        // when both dimensions are positive.
        DisplayServer.WindowSetMode(_settings.Fullscreen ? DisplayServer.WindowMode.Fullscreen
            : _settings.Maximized ? DisplayServer.WindowMode.Maximized : DisplayServer.WindowMode.Windowed);
        if (!_settings.Fullscreen && !_settings.Maximized && _settings.WindowWidth > 0 && _settings.WindowHeight > 0)
            DisplayServer.WindowSetSize(new Vector2I(_settings.WindowWidth, _settings.WindowHeight));
        // Render uses the new _settings, so it must run after they are rebuilt.
        Render();
        InputBindings.Apply(_settings.Controls);
        // The UI line count and filter go to every screen that exists: the trek's only while a
        // trek is shown, and the pause screen only when its view exists.
        foreach (var screen in new[] { _titleLayer.Screen, _cinematicLayer.Screen, _creditsLayer.Screen, _trek is null ? null : _screen, _pauseView?.Screen })
            if (screen is not null) (screen.Lines, screen.Filter) = (_settings.UiLines, _settings.UiFilter);
        Settle();
        // The values below need the trek's views; Begin calls Apply again, so they are set
        // whenever a trek starts.
        if (_trek is not { } trek) return;
        _camera.MouseLook = InputBindings.MouseLook(_settings.Controls);
        trek.Player.Movement = _settings.Movement;
        trek.Zone.Sky.Placement = _settings.SkyPlacement;
        _sky.Radial = _sky.Further = _settings.ExtendedDrawDistance;
    }

    /// <summary>The world drawn at its lines, or at its scale of the window, and with its multisamples.</summary>
    private void Render()
    {
        var viewport = GetViewport();
        // With a line count set, the 3D scale is lines over the visible height. For example, 240
        // lines in a 720-pixel-high viewport gives 0.333; otherwise the plain render scale is
        // used.
        viewport.Scaling3DScale = _settings.WorldLines > 0 ? _settings.WorldLines / viewport.GetVisibleRect().Size.Y : _settings.RenderScale;
        // Only 2, 4 and 8 select MSAA; any other value, 0 included, turns it off.
        viewport.Msaa3D = _settings.Antialiasing switch { 2 => Viewport.Msaa.Msaa2X, 4 => Viewport.Msaa.Msaa4X, 8 => Viewport.Msaa.Msaa8X, _ => Viewport.Msaa.Disabled };
    }

    /// <summary>The rain's and snow's density in the trek's zone and the stage's, and the battle's pace and aura turns, as set.</summary>
    private void Settle()
    {
        // Both the trek's zone and the session's stage may be absent; each zone present with
        // precipitation gets the density.
        foreach (var zone in new[] { _trek?.Zone, _session?.Stage })
            if (zone?.Precipitation is { } precipitation) precipitation.Density = _settings.PrecipitationDensity;
        // Pace is taken from the audio's settings, which Apply assigns before calling here.
        if (_session?.Battle is not { } battle) return;
        battle.Pace = _audio.Settings.Pace;
        battle.Fx.Turns = _settings.SpellAuras;
    }

    /// <summary>The views over a trek the session has opened.</summary>
    private void Begin(TrekLoop trek)
    {
        // The trek is stored first, so the Apply at the end sees it and sets the trek-specific
        // values.
        var game = (_trek = trek).Game;
        _world = new Node { Name = "World" };
        AddChild(_world);
        // A canvas background lets the sky backdrop's canvas layers, up to its layer, show behind
        // the 3D world.
        var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Canvas, BackgroundCanvasMaxLayer = SkyBackdropView.Layer };
        OnScreenOutput.Apply(environment);
        _world.AddChild(new WorldEnvironment { Environment = environment });
        _world.AddChild(_sky = new SkyView(_plugins, trek.Zone.Sky));
        _world.AddChild(SkyBackdropView.Create(_sky));
        _world.AddChild(LensFlareView.Create(_sky));
        // The rig follows the trek's camera; Show and Unstage swap that target for a battle or
        // cut-scene.
        _world.AddChild(_camera = new CameraRig { Follow = trek.Camera });
        _world.AddChild(_chunks = new ChunkStreamerView(_plugins, _models, trek.Chunks, trek.Wanderers, _shadow, null, _builder));
        _world.AddChild(_hero = new Player(trek.Player));
        // The hero's model comes from the first party member's body actor; when any link in that
        // chain is missing, the hero keeps no model.
        if (game.Party.Members.FirstOrDefault()?.Record.Body is { } body && _plugins.TryGet<ActorRecord>(body.Actor) is { } actor
            && _models.InstantiateActor(actor, N64Material.Lighting.Body, _models.BodyRolls) is var (model, animator))
        {
            _hero.SetModel(model);
            // The animator is driven by the trek rather than running on its own.
            if (animator is not null) { animator.Driven = true; trek.PlayerAnimation = animator; }
        }
        if (_options.Camera is { } mode) trek.Camera.Mode = mode;
        if (_options.Distance is { } distance) trek.Camera.Distance = distance;
        // With --fly and three numbers, the camera is placed at that point, with pitch converted
        // from degrees and yaw used as given, and then switched to free flight.
        if (_options.Fly is [var x, var y, var z])
        {
            _camera.ShowFrom(new Transform3D(Basis.FromEuler(new Vector3(Mathf.DegToRad(_options.Pitch), _options.Yaw ?? 0, 0)), new Vector3(x, y, z)));
            _camera.ToggleFly();
        }

        _screen = new UiScreen();
        _screen.Canvas.AddChild(_hud = new HudView(_plugins) { Trek = trek });
        _screen.Canvas.AddChild(_popup = new TrekPopupView(_plugins));
        // The conversation box stays hidden and does not step itself until a conversation or
        // cut-scene shows it.
        _screen.Canvas.AddChild(_conversation = new ConversationBoxView(_plugins) { Box = trek.Box, StepsBox = false, Visible = false });
        _screen.Canvas.AddChild(_backdrop = new BackdropPageView(_plugins));
        _screen.Canvas.AddChild(_combatGui = new CombatGuiView(_plugins));
        if (_options.Radar is { } radar) _combatGui.Radar = Enum.Parse<RadarAnchor>(radar, true);
        _screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The trek's UI sits on canvas layer 5, with a full-screen fade above the screen that
        // ignores the mouse so clicks pass through it.
        _trekUi = new CanvasLayer { Name = "Trek", Layer = 5 };
        _trekUi.AddChild(_screen);
        _trekUi.AddChild(_fade = new ColorRect { Name = "Fade", Color = Colors.Transparent, MouseFilter = Control.MouseFilterEnum.Ignore });
        _fade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_trekUi);
        // The session's pause menu must exist once a trek begins.
        AddChild(_pauseView = new PauseMenuView(_plugins, _session!.Pause!));
        // A second Apply, so the new screen, camera, player movement and sky take the current
        // settings.
        Apply();
    }

    /// <summary>Takes the views over the trek down.</summary>
    private void End()
    {
        // With no trek views up there is nothing to tear down.
        if (_trek is null) return;
        // Unstage reads the trek's views to restore them, so it must run before they are freed.
        if (_stage is not null) Unstage();
        _chunks.Discard();
        // Frees are queued for the end of the frame, but the fields are cleared at once, so Begin
        // and Apply on this same tick see no trek.
        foreach (var node in new Node?[] { _world, _trekUi, _pauseView }) node?.QueueFree();
        (_trek, _world, _trekUi, _pauseView) = (null, null, null, null);
    }

    public override void _PhysicsProcess(double delta)
    {
        var session = _session!;
        // Menus take the stick when a title, an open pause menu, a trek conversation or a
        // cut-scene is up; otherwise combat during a battle, else the trek.
        _stick.Situation = session.Title is not null || session.Pause?.IsOpen == true || _trek?.Conversation is not null || session.CutScene is not null
            ? Situation.Menus : session.Battle is not null ? Situations.Of(GameMode.Combat) : Situation.Trek;
        // At most one queued press is fed per tick, before the step that handles it.
        if (_presses.TryDequeue(out var press)) session.Press(press);
        // Combatants and actors resolve to their views' motion (null when no view exists); the
        // pause scroll's frame and length are passed when its view exists, default otherwise.
        var step = session.Step(ReadInput, c => _combatants.GetValueOrDefault(c)?.Motion!, a => _actors.GetValueOrDefault(a)?.Motion!, _fx,
            _pauseView is null ? default : (_pauseView.ScrollFrame, _pauseView.ScrollLength));
        Layers(session);
        // When the session's trek changes, the old views come down and any new trek's go up; that
        // tick skips the per-step view work.
        if (session.Trek != _trek)
        {
            End();
            if (session.Trek is { } begun) Begin(begun);
        }
        else if (_trek is { } trek)
            switch (step)
            {
                case SessionStep.BattleCued: Show(session.Battle!, session.Stage!); break;
                case SessionStep.Combat: Sync(session.Battle!); break;
                case SessionStep.CutSceneCued: Show(session.CutScene!, session.Stage!); break;
                case SessionStep.CutScene: Sync(session.CutScene!); break;
                case SessionStep.Held or SessionStep.MenuClosed: _pauseView!.Sync(); break;
                case SessionStep.Trek or SessionStep.Frozen or SessionStep.CombatOver or SessionStep.CutSceneOver:
                    if (step is SessionStep.CombatOver or SessionStep.CutSceneOver) Unstage();
                    // The page is assigned when the trek has a backdrop or one is still showing,
                    // so a backdrop that ends also clears the page.
                    trek.StepBackdrop();
                    if (trek.Backdrop is not null || _backdrop.Page is not null) _backdrop.Page = trek.Backdrop;
                    trek.StepSounds();
                    Sync(trek);
                    break;
            }
        // Particles advance only on live steps, so they hold still while the game is held, frozen
        // or in menus.
        if (step is SessionStep.Trek or SessionStep.Combat or SessionStep.CutScene) _particles.Step();
        // Fade opacity is 1 minus the brightness of the cut-scene, else the battle, else the trek.
        // For example, a brightness of 0.25 gives an alpha of 0.75.
        if (_trek is { } shown) _fade.Color = new Color(0, 0, 0, 1 - (session.CutScene?.Fade.Brightness ?? session.Battle?.Fade.Brightness ?? shown.Brightness));
        _audio.Step();
        // Runs last, so a screenshot captures this tick's finished views.
        Shoot();
    }

    /// <summary>The title's, the cinematics' and the credits' layers, showing what the session shows.</summary>
    private void Layers(GameSession session)
    {
        // A different title, including none, ends the shown one; a new title is shown fresh, and
        // the same one is only redrawn.
        if (session.Title != _title) _titleLayer.End();
        if (session.Title is { } title) { if (title != _title) _titleLayer.Show(title); else _titleLayer.Draw(title); }
        // A changed cinematic ends the old one before the new record starts playing.
        if (session.Cinematic != _cinematic) { _cinematicLayer.End(); if (session.Cinematic is { } started) _cinematicLayer.Play(started.Record); }
        if (session.Cinematic is { } playing) _cinematicLayer.Draw(playing.Player);
        // Credits restart the same way when the session's credits object changes.
        if (session.Credits != _credits) { _creditsLayer.End(); if (session.Credits is not null) _creditsLayer.Play(); }
        if (session.Credits is { } rolling) _creditsLayer.Draw(rolling.Roll);
        (_title, _cinematic, _credits) = (session.Title, session.Cinematic, session.Credits);
    }

    /// <summary>The trek's views, in step with it.</summary>
    private void Sync(TrekLoop trek)
    {
        // The camera syncs before the far plane and the eye below are read from it.
        _camera.Sync();
        _camera.Far = _sky.CameraFar;
        _hero.Sync();
        // The chunk view flushes, settles and reads ahead in that order, and then syncs the
        // wanderers.
        _chunks.Flush();
        _chunks.Settle();
        _chunks.ReadAhead();
        _chunks.SyncWanderers();
        // Chunks fade by a view cone aimed at the player from the trek camera's position.
        _chunks.Fade(SceneView.Aimed(trek.Player.Sphere.Position, trek.Camera.Position, trek.Camera.Aim, ViewCone.Original), _range);
        // The chunk aim uses the origin of the map under the player, or null when there is no map
        // there.
        var chunkAim = BodyShadow.ChunkAim(trek.Camera.Aim, trek.Chunks.MapAt(trek.Player.Sphere.Position)?.Origin);
        foreach (var wanderer in _chunks.Wanderers)
        {
            wanderer.Sync();
            wanderer.Draw(trek.Chunks.World, trek.Camera.Aim, chunkAim, _range.Bodies);
        }
        var eye = _camera.Current.GlobalPosition;
        Billboards.Face(_chunks.BillboardFacings, eye);
        // Scenes are picked by the eye and the camera's forward direction, which is its basis's
        // negative Z in Godot.
        foreach (var scene in _chunks.DrawnScenes(eye, -_camera.Current.GlobalBasis.Z))
            scene.Draw();
        // Point lights are used only with the launch option; the light frame starts at the trek's
        // brightness before actors, wanderers and the hero are lit.
        if (_options.PointLights)
        {
            trek.Zone.BeginLightFrame(trek.Brightness);
            _chunks.LightActors(trek.Zone.Lights);
            _chunks.LightWanderers(trek.Zone.Lights, trek.Chunks);
            var at = trek.Player.Sphere.Position;
            N64Material.SetLights(_hero.Meshes, trek.Zone.Lights.ForBody(at, trek.Chunks.MapAt(at), party: true));
        }
        // The HUD is redrawn every trek tick with the session's outdoors flag.
        _hud.Outdoors = _session!.Outdoors;
        _hud.QueueRedraw();
        _popup.Popup = trek.Use.Popup;
        _popup.Step();
    }

    /// <summary>A battle just begun: its arena, its bodies, its marks and its screen, in place of the trek's.</summary>
    private void Show(Battle battle, ZoneEngine arena)
    {
        // Staging hides the trek's world; setting the host sends the battle's cues to
        // Cue(CombatCue).
        Stage(arena);
        battle.Host = this;
        // Spell effects exist only with the launch option; without it _fx stays null and spell
        // cues are dropped.
        if (_options.SpellFx) _stage!.AddChild(_fx = new SpellFxView(_plugins, _models, _models.Particles, c => _combatants.GetValueOrDefault(c)!));
        _stage!.AddChild(_numbers = new CombatNumbersView(_plugins));
        _stage.AddChild(_missile = new MissileView(_models));
        _stage.AddChild(_ring = new CombatRingView(_models));
        _stage.AddChild(_aim = new AimMarkerView(_models));
        // The camera and the combat GUI switch to the battle, and a first sync places its bodies
        // on this same tick.
        _camera.Follow = battle.Camera;
        _combatGui.Battle = battle;
        Sync(battle);
    }

    /// <summary>A cut-scene just begun: its stage and its box, in place of the trek's.</summary>
    private void Show(CutScene scene, ZoneEngine stage)
    {
        Stage(stage);
        _camera.Follow = scene.Camera;
        // The conversation box switches to the scene's own box and shows until Unstage restores
        // the trek's.
        _conversation.Box = scene.Box;
        _conversation.Visible = true;
        Sync(scene);
    }

    /// <summary>The stage's scenery, with the trek's world and its player hidden.</summary>
    private void Stage(ZoneEngine zone)
    {
        // The stage is a child of the world, so End's freeing of the world also frees a stage left
        // up.
        _world!.AddChild(_stage = new Node3D { Name = "Stage" });
        // The stage's streamer has no wanderers.
        _stage.AddChild(_stageChunks = new ChunkStreamerView(_plugins, _models, zone.Chunks, null, _shadow));
        // The chunks, the hero and the HUD are hidden, so only the stage's scenery is drawn.
        _chunks.Visible = _hero.Visible = _hud.Visible = false;
        // Settle now also reaches the stage's precipitation and, in a battle, its pace and aura
        // turns.
        Settle();
    }

    /// <summary>Takes the battle's or the cut-scene's views down, and shows the trek's again.</summary>
    private void Unstage()
    {
        // Effects are cleared before their view is freed with the stage.
        _fx?.Clear();
        // Freeing the stage takes every view under it, so the dictionaries are only emptied.
        _stage?.QueueFree();
        (_stage, _stageChunks, _fx, _numbers, _missile, _ring, _aim) = (null, null, null, null, null, null, null);
        _combatants.Clear();
        _actors.Clear();
        _combatGui.Battle = null;
        _combatGui.QueueRedraw();
        // The trek's box returns, visible only while the trek has a conversation.
        _conversation.Box = _trek!.Box;
        _conversation.Visible = _trek.Conversation is not null;
        _camera.Follow = _trek.Camera;
        _chunks.Visible = _hero.Visible = _hud.Visible = true;
    }

    /// <summary>The battle's views, in step with it: a view for each body on the field, until it has faded.</summary>
    private void Sync(Battle battle)
    {
        // A combatant is gone once it is freed and its fade has reached zero; until then its view
        // keeps drawing.
        static bool Gone(Combatant c) => c.Freed && c.Fading == 0;
        // Views are dropped for combatants that are gone or no longer listed; the keys are copied
        // first because the dictionary changes inside the loop.
        foreach (var left in _combatants.Keys.Where(c => Gone(c) || !battle.Combatants.Contains(c)).ToList())
        {
            _combatants[left].QueueFree();
            _combatants.Remove(left);
        }
        // Each listed combatant that is not gone and has no view yet gets one on the stage.
        foreach (var joined in battle.Combatants.Where(c => !Gone(c) && !_combatants.ContainsKey(c)).ToList())
            _stage!.AddChild(_combatants[joined] = new CombatantView(joined, _plugins, _models, _shadow));
        var eye = StageSync(battle.Camera, battle.Camera.Aim);
        foreach (var body in _combatants.Values)
        {
            body.Sync();
            // Bodies are tinted by the sky's body ambient and the battle's fade brightness.
            body.Tinted(_sky.Sky.BodyAmbient, battle.Fade.Brightness);
            body.Draw(battle.World, battle.Camera.Aim, battle.Camera.Position, Numerics.Vector3.One);
        }
        // The ring is synced, turned to face the eye, then drawn.
        _ring!.Sync(battle);
        _ring.Face(eye);
        _ring.Draw();
        _aim!.Sync(battle);
        _aim.Draw();
        _fx?.Sync(battle.Fade.Brightness, eye);
        _fx?.Draw();
        // Numbers are placed relative to the battle camera's position.
        _numbers!.Sync(battle.Camera.Position);
        _missile!.Sync();
        _combatGui.QueueRedraw();
    }

    /// <summary>The cut-scene's views, in step with it: a view for each actor it has spawned.</summary>
    private void Sync(CutScene scene)
    {
        // Actors get a view on the first tick they appear; the views stay until Unstage.
        foreach (var spawned in scene.Actors.Where(a => !_actors.ContainsKey(a)))
            _stage!.AddChild(_actors[spawned] = new CutSceneActorView(spawned, _plugins, _models, _shadow));
        StageSync(scene.Camera, scene.Camera.Aim);
        foreach (var actor in _actors.Values)
        {
            actor.Sync();
            actor.Draw(scene.Stage.World, scene.Camera.Aim, _range.Bodies);
        }
        _conversation.QueueRedraw();
    }

    /// <summary>The camera on the stage and the stage's scenery, drawn around <paramref name="focus"/>; returns the eye.</summary>
    private Vector3 StageSync(FollowCamera camera, Numerics.Vector3 focus)
    {
        // Mirrors the trek's camera and scenery pass, but on the stage's streamer and with the
        // cone aimed at the focus.
        _camera.Sync();
        _camera.Far = _sky.CameraFar;
        _stageChunks!.Fade(SceneView.Aimed(focus, camera.Position, camera.Aim, ViewCone.Original), _range);
        var eye = _camera.Current.GlobalPosition;
        Billboards.Face(_stageChunks.BillboardFacings, eye);
        foreach (var scene in _stageChunks.DrawnScenes(eye, -_camera.Current.GlobalBasis.Z))
            scene.Draw();
        return eye;
    }

    private PlayerInput ReadInput()
    {
        // Each binding holds four actions: the entries at index 2 and 3 give negative and positive
        // X, and the entries at index 1 and 0 give negative and positive Y.
        Vector2 Stick(string[] actions) => Input.GetVector(actions[2], actions[3], actions[1], actions[0]);
        // Move and steer add together.
        var move = Stick(InputBindings.Move) + Stick(InputBindings.Steer);
        // Look sums the look stick, the camera keys on X, and the mouse drag. For example, a
        // 50-pixel drag right at sensitivity 1 adds 1.0 to X; vertical drag is negated.
        var look = Stick(InputBindings.Look) + new Vector2(Input.GetAxis(GameControls.CameraLeft, GameControls.CameraRight), 0)
            + _camera.TakeDrag() * new Vector2(DragPerPixel, -DragPerPixel) * _settings.MouseSensitivity;
        bool hold = Input.IsActionPressed(GameControls.CameraHold);
        // The camera counts as held while the hold action is pressed or any look input is present;
        // the last flag reports look input alone.
        return new PlayerInput(new(move.X, move.Y), Input.IsActionPressed(GameControls.Sneak), hold || look != Vector2.Zero,
            new(look.X, look.Y), look != Vector2.Zero);
    }

    /// <summary>Before any view: while the options wait for a key, the key, mouse button or pad button pressed is bound;
    /// while a name is being entered, at the title or on the System tab, typed letters, Backspace, Enter and Escape spell it.</summary>
    public override void _Input(InputEvent e)
    {
        // The menu is the title's, or else the system page of an open pause menu.
        var menu = _session?.Title?.Menu ?? (_session?.Pause is { IsOpen: true } open ? open.System : null);
        // A waiting options prompt takes the event as a binding first; otherwise a key press goes
        // to the open name entry. Handled events never reach _UnhandledInput.
        if (menu?.Options is { Prompt: not null } options && InputBindings.Of(e) is { } binding && options.Bind(binding)
            || e is InputEventKey { Pressed: true } key && (_session?.Title is { NameEntryOpen: true, Menu: { } named }
                ? Spell(key, named.TypeName, named.RubOutName, named.ConfirmName, named.CancelName)
                : _session?.Pause is { NameEntryOpen: true } pause && Spell(key, pause.TypeName, pause.RubOutName, pause.ConfirmName, pause.CancelName)))
            GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Other keys type their character only when its Unicode is at least a space, so control
    /// characters and keys without one return false and stay unhandled.
    /// </summary>
    private static bool Spell(InputEventKey key, Func<char, bool> type, Func<bool> rubOut, Func<bool> confirm, Func<bool> cancel) => key.Keycode switch
    {
        Key.Backspace => rubOut(),
        Key.Enter or Key.KpEnter => confirm(),
        Key.Escape => cancel(),
        _ => key.Unicode >= ' ' && type((char)key.Unicode),
    };

    public override void _UnhandledInput(InputEvent e)
    {
        // The stick tracks every event, but only events that translate to an action other than
        // None reach the session, along with whether they came from a key.
        _stick.Track(e);
        if (_stick.Translate(e) is not (var action and not MenuAction.None)) return;
        _session?.Press(action, e is InputEventKey);
    }

    /// <summary>After <c>--frames</c> ticks (one, for a screenshot alone), the screenshots asked for are written and the game quits.</summary>
    private void Shoot()
    {
        // Due is the larger of --frames and 1 when any screenshot is asked for; with neither, due
        // is 0 and the game never quits here.
        int due = Math.Max(_options.Frames, (_options.Screenshot ?? _options.UiScreenshot) is null ? 0 : 1);
        if (due == 0 || ++_frames < due) return;
        if (_options.Screenshot is { } shot) CommandLine.Save(GetViewport().GetTexture().GetImage(), shot);
        // The UI capture comes from the title screen, else the open pause screen, else the trek's
        // screen when a trek is shown.
        var screen = _title is not null ? _titleLayer.Screen : _session?.Pause?.IsOpen == true ? _pauseView?.Screen : _trek is null ? null : _screen;
        if (_options.UiScreenshot is { } ui && screen?.Capture() is { } image) CommandLine.Save(image, ui);
        GetTree().Quit();
    }

    /// <summary>The bodies' shadow, one for all: a soft dark round.</summary>
    private readonly Texture2D _shadow = new GradientTexture2D
    {
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient { Colors = [new Color(0, 0, 0, 0.6f), new Color(0, 0, 0, 0)] },
    };

    public override void _Process(double delta)
    {
        // Nothing is pushed until the speaker has a generator playback.
        if (_speaker.GetStreamPlayback() is not AudioStreamGeneratorPlayback playback) return;
        int frames = playback.GetFramesAvailable();
        if (frames == 0) return;
        // The game's audio renders interleaved 16-bit stereo, two shorts per frame.
        var stereo = new short[frames * 2];
        _audio.Render(stereo);
        var buffer = new Vector2[frames];
        // Each pair becomes one float frame in the -1 to 1 range; for example, 16384 maps to 0.5.
        for (int i = 0; i < frames; i++) buffer[i] = new Vector2(stereo[2 * i], stereo[2 * i + 1]) / 32768f;
        playback.PushBuffer(buffer);
    }

    // ITrekHost: what the trek asks its views for.
    public void Arrived() => _hero.Snap();

    public void ConversationChanged()
    {
        // The box shows only for a conversation that does not show a backdrop; the backdrop page
        // follows the trek.
        _conversation.Visible = _trek?.Conversation is { ShowsBackdrop: false };
        _conversation.QueueRedraw();
        _backdrop.Page = _trek?.Backdrop;
    }

    /// <summary>
    /// A wanderer without a view reports a still motion.
    /// </summary>
    public IRootMotion Motion(Wanderer wanderer) => _chunks.View(wanderer)?.Motion ?? Core.Actors.IActorMotion.Still;

    public void Animate(LoadedMap map, SceneObject actor, int request)
    {
        // A request is set only when the map's actor has an animator.
        if (_chunks.Animator(map, actor) is { } animator) animator.Request = request;
    }

    /// <summary>
    /// Any change to a scene rebuilds its whole map.
    /// </summary>
    public void Changed(LoadedMap map, SceneObject scene) => _chunks.Rebuild(map);

    public void PutOut(LoadedMap map, SceneObject scene) => _chunks.PutOut(map, scene);

    public void Log(string text) => GD.Print(text);

    public void Warn(string text) => GD.PushWarning(text);

    /// <summary>A script's sound plays; the cut-scene stages the rest of its cues itself, and its views show them.</summary>
    public void Cue(ScriptCue cue)
    {
        // The sound plays only when the cue resolves to one among the game's sounds.
        if (cue is SoundCue sound && _session is { } session && ScriptSounds.For(session.Game.Sounds, sound) is { } shot)
            _audio.Play(shot);
    }

    public void Transition(Transition next)
    {
        // The session gets the first chance at a transition; only the ones it leaves are handled
        // here.
        if (_session?.Take(next) == true) return;
        switch (next)
        {
            case Core.Transition.Say say: _trek?.Use.Tell(say.Text); break;
            case Core.Transition.Quit: GetTree().Quit(); break;
            default: GD.Print($"The game doesn't show {next.GetType().Name} yet."); break;
        }
    }

    // ICombatHost: the battle's numbers, missiles and spells, to their views.
    public void Cue(CombatCue cue)
    {
        // The views are null between battles, and the effects view also without its option, so
        // cues arriving then are dropped.
        switch (cue)
        {
            case NumberShown shown: _numbers?.Show(shown.Number); break;
            case NumberGone gone: _numbers?.Remove(gone.Number); break;
            case MissileLaunched launched: _missile?.Launch(launched.Flight); break;
            case MissileLanded: _missile?.Land(); break;
            case SpellVisualStarted started: _fx?.Started(started.Visual); break;
            case SpellVisualEnded ended: _fx?.Ended(ended.Visual); break;
        }
    }

    // IPauseMenuHost: the scroll's cues and the menu's sounds, the screen, and its saves.
    public void Cue(PauseMenuCue cue)
    {
        // A scroll cue goes to the pause view when it exists; menu sounds always go to the audio.
        if (cue is ScrollPlayCue scroll) _pauseView?.PlayScroll(scroll.Cue);
        else if (cue is MenuSoundCue sound) _audio.Play(sound.Sound);
    }

    /// <summary>The display the window is on, and the window, for the options' video page.</summary>
    public ScreenInfo Screen
    {
        get
        {
            int screen = DisplayServer.WindowGetCurrentScreen();
            Vector2I size = DisplayServer.ScreenGetSize(screen), usable = DisplayServer.ScreenGetUsableRect(screen).Size, window = DisplayServer.WindowGetSize();
            // A negative refresh rate is reported as 0.
            return new(size.X, size.Y, usable.X, usable.Y, window.X, window.Y, Math.Max(0, (int)DisplayServer.ScreenGetRefreshRate(screen)));
        }
    }

    /// <summary>
    /// Needs a shown trek; returns null on success and the error's message for I/O or access
    /// failures, while other exceptions pass through.
    /// </summary>
    public string? Save(string path)
    {
        try
        {
            SaveFile.Write(path, _trek!.Game.Save());
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e.Message;
        }
    }
}
