using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scripts;

/// <summary>
/// Where a cut-scene plays: the map set, the chunk it is in, that chunk's map and the
/// collision world the actors stand in.
/// </summary>
public sealed record CutSceneStage(
    MapSetRecord Set,
    ChunkEntry Chunk,
    MapRecord Map,
    CollisionWorld World)
{
    /// <summary>The chunk's origin on the map-set grid — where its coordinates start.</summary>
    public Vector3 Origin => Set.Origin(Chunk.Row, Chunk.Column);

    /// <summary>Reference point <paramref name="id"/> on this chunk's map, if there is one.</summary>
    public ReferencePointObject? Point(int id)
        => Map.Objects.OfType<ReferencePointObject>().FirstOrDefault(p => p.Id == id);

    /// <summary>The world position of reference point <paramref name="id"/>, if this chunk has it.</summary>
    public Vector3? PointAt(int id) => Point(id) is { } point ? Origin + point.Position : null;

    /// <summary>The chunk's ground bounds — what keeps an actor on it.</summary>
    public (Vector2 Min, Vector2 Max) Bounds => Body.ChunkBounds(Origin, Set.CellSize);

    /// <summary>
    /// The stage at chunk <paramref name="chunk"/>, or <c>null</c> when its map set, chunk or map
    /// isn't in <paramref name="plugins"/>.
    /// </summary>
    public static CutSceneStage? For(PluginSet plugins, ChunkRef chunk, CollisionWorld world)
    {
        MapSetRecord? set = plugins.TryGet<MapSetRecord>(chunk.MapSet);
        ChunkEntry? entry = set?.Chunk(chunk.Row, chunk.Column);
        MapRecord? map = entry is null ? null : plugins.TryGet<MapRecord>(entry.Map);
        return map is null ? null : new CutSceneStage(set!, entry!, map, world);
    }
}

/// <summary>
/// Plays a dialogue script as a cut-scene: spawns, turns and walks actors on its stage,
/// runs the camera moves and the fades, and collects the script's problems.
/// </summary>
public sealed class CutScene
{
    /// Brightness one tick changes during a fade.
    public const float FadePerTick = 1f / 60f;

    /// Ticks the actors must keep still before a move wait resolves.
    public const int StillTicks = 30;

    /// Ticks before a stuck actor gives up its walk.
    public const int GiveUpTicks = 300;

    public const float ArriveRadius = 1f;

    public const float Near = 0.1f;

    public const float Far = 125f;

    readonly GameState _game;
    readonly List<CutSceneActor> _actors = [];
    readonly List<string> _problems = [];
    readonly SpeakerTalk _talk = new();
    readonly IScriptHost? _host;
    int _still;
    CutSceneActor? _animating;
    int? _animationTimer;
    readonly BodySounds? _actorSounds;
    bool _resumeNow;
    bool _ending;

    /// <summary>A cut-scene playing <paramref name="script"/> on <paramref name="stage"/>.</summary>
    public CutScene(GameState game, DialogueRecord script, ScriptStart? start, CutSceneStage stage, IScriptHost? host = null)
    {
        _game = game;
        Stage = stage;
        _host = host;
        _actorSounds = game.Plugins.TryGet<EntityRecord>(GameState.Alaron)?.Sounds;

        Runner = game.RunScript(script, new Cues(this), start);
        Box = DialogueBox.For(game.Plugins);
        Camera = new FollowCamera(stage.Origin, Vector2.UnitX);
        Camera.PlaceAt(stage.Origin);
        Camera.AimAt(stage.Origin + new Vector3(100f, 0f, 0f));
    }

    /// <summary>The script being played.</summary>
    public ScriptRunner Runner { get; }

    /// <summary>Where the cut-scene plays.</summary>
    public CutSceneStage Stage { get; }

    /// <summary>The playback camera.</summary>
    public FollowCamera Camera { get; }

    /// <summary>The movement mode the actors' bodies step with.</summary>
    public MovementMode Movement { get; set; }

    void Cue(ScriptCue cue)
    {
        _host?.Cue(cue);
        switch (cue)
        {
            case CameraCue camera: Move(camera); break;
            case SpawnCue spawn: Spawn(spawn); break;
            case FaceCue face
                when Speaker(face.Actor, "turn") is { } turner && Point(face.RefPoint) is { } at:
                Vector3 turnEye = turner.Body.Sphere.Position;
                turner.Body.Face(new Vector2(at.X - turnEye.X, at.Z - turnEye.Z));
                break;
            case MoveCue move when Speaker(move.Actor, "walk") is { } walker && Point(move.RefPoint) is { } goal:
                walker.Body.GoTo(new Vector2(goal.X, goal.Z), radius: 1f, walk: !move.Run);
                break;
            case AnimateCue { Actor: { } performer } animate:
                _talk.Animated();
                if (Speaker(performer, "animate") is { } animated)
                {
                    animated.Stimulate(animate.Request, StimulusTicks);
                    _animating = animated;
                }
                else
                {
                    // No such actor: the wait resolves at once.
                    _resumeNow = true;
                }
                break;
            case HoldCue hold when Speaker(hold.Actor, "hold an item") is { } holder:
                if (hold.Item is not { } item) holder.Held = null;
                else if (ItemModel(item) is { } model) holder.Held = model;
                break;
            case FadeOutCue: Fade.Dip(FadePerTick); break;
        }
    }

    void Spawn(SpawnCue spawn)
    {
        Unhide();
        if (spawn.Actor is not { } entity || _game.Plugins.TryGet<DbRecord>(entity)?.Body is not { } body)
        {
            Problem($"{(spawn.Actor?.ToString() ?? "no speaker")} has no body to spawn.");
            return;
        }
        if (Point(spawn.RefPoint) is not { } at) return;

        Body walker = Body.Spawn(Stage.World, at, body, _game.Random.World);
        walker.SnapNextFace = true;
        walker.GiveUpTicks = GiveUpTicks;
        walker.Bounds = Stage.Bounds;
        _actors.Add(new(entity, body, walker));
    }

    void Move(CameraCue cue)
    {
        (CameraFlags movement, bool hides) = cue.Command switch
        {
            DialogueCommand.CameraCutTo => (CameraFlags.Cut | CameraFlags.Position, false),
            DialogueCommand.CameraCutToActor => (CameraFlags.Cut | CameraFlags.Position, true),
            DialogueCommand.CameraOn => (CameraFlags.Track, false),
            DialogueCommand.CameraOnActor => (CameraFlags.Track, true),
            DialogueCommand.CameraAngleTo => (CameraFlags.Pan | CameraFlags.Aim, false),
            DialogueCommand.CameraPanToActor => (CameraFlags.Pan | CameraFlags.Position, true),
            DialogueCommand.CameraPanTo => (CameraFlags.Pan | CameraFlags.Position, false),
            DialogueCommand.CameraAngleToActor => (CameraFlags.Pan | CameraFlags.Aim, true),
            DialogueCommand.CameraSineTo => (CameraFlags.Sine | CameraFlags.Position, false),
            DialogueCommand.CameraSineToActor => (CameraFlags.Sine | CameraFlags.Position, true),
            _ => (CameraFlags.Track, false),
        };

        if (cue.Command is DialogueCommand.CameraCutTo or DialogueCommand.CameraCutToActor
            or DialogueCommand.CameraSineTo or DialogueCommand.CameraSineToActor)
            Unhide();
        if (Speaker(hides ? cue.Actor : cue.Speaker, $"have the camera ({cue.Command})") is not { } turner) return;

        Vector3? to = null;
        if (!hides && cue.Command != DialogueCommand.CameraTrackOn)
        {
            if (Point(cue.RefPoint.GetValueOrDefault()) is not { } at) return;
            to = at;
        }
        if (cue.Command == DialogueCommand.CameraCutToActor) turner.Hidden = true;
        Vector3 from = hides ? turner.Eyes : turner.Body.Sphere.Position;
        if (!Cameras.Start(movement, to, from, cue.Ticks))
            Problem("starts an eighth camera move, where the original crashes (\"No Free Cameras!\").");
    }

    /// <summary>Show every actor again.</summary>
    void Unhide()
    {
        foreach (CutSceneActor actor in _actors) actor.Hidden = false;
    }

    CutSceneActor? Speaker(RecordId? entity, string what)
    {
        if (Actor(entity) is { } actor) return actor;
        Problem($"{entity?.ToString() ?? "no speaker"} isn't spawned to {what}.");
        return null;
    }

    Vector3? Point(int id)
    {
        if (Stage.PointAt(id) is { } at) return at;
        Problem($"names reference point {id}, which {Stage.Map.Id} doesn't have.");
        return null;
    }

    RecordId? ItemModel(RecordId item) => item.Type switch
    {
        "weapon" => _game.Plugins.TryGet<WeaponRecord>(item)?.Model,
        "armor" => _game.Plugins.TryGet<ArmorRecord>(item)?.Model,
        "item" => _game.Plugins.TryGet<ItemRecord>(item)?.Model,
        _ => null,
    };

    /// The problems found in the cut-scene, for the screen to print.
    public IReadOnlyList<string> Problems => _problems;

    /// A fault in <see cref="Runner"/>'s script.
    void Problem(string what) => _problems.Add($"{Runner.Script.Id}: {what}");

    /// <summary>The screen fade.</summary>
    public ScreenFade Fade { get; } = new();

    /// The camera moves playing over the script.
    public ScriptCameras Cameras { get; } = new();

    /// <summary>The page it shows, once the fade has cleared.</summary>
    public ScriptPage? Page => Fade.Fading ? null : Runner.Page;

    /// <summary>The line already shown, so stepping the script shows it once.</summary>
    ScriptLine? _shownLine;

    /// <summary>The box that shows the words.</summary>
    public DialogueBox Box { get; }

    /// <summary>Whether the script is finished playing.</summary>
    public bool Over => _ending && !Fade.Fading;

    /// <summary>Whether the player's buttons reach the script just now.</summary>
    public bool Accepts => !Fade.Fading && Runner.Status == ScriptStatus.Showing && !Cameras.Busy;

    /// <summary>Drive the dialogue box through a cursor move or an accepted line.</summary>
    public bool Press(MenuAction action)
    {
        if (!Accepts || Page is null) return false;
        switch (action)
        {
            case MenuAction.Up or MenuAction.Down:
                Box.MoveCursor(MenuActions.Vertical(action));
                return true;
            case MenuAction.Accept:
                if (Box.Accept(Runner, advance => Press(advance)) is not DialogueAccept.ShowedChoices)
                    ShowPage(force: true);
                return true;
            default: return false;
        }
    }

    /// <summary>Show the page the runner is on, when its line changed or when forced.</summary>
    void ShowPage(bool force)
    {
        ScriptPage? page = Page;
        if (page is null) _shownLine = null;
        else if (force || page.Line != _shownLine)
        {
            Box.Show(page);
            _shownLine = page.Line;
        }
    }

    /// <summary>Pass an advance on to the speaker's talk.</summary>
    public bool Press(Action advance)
    {
        if (!Accepts) return false;
        if (_talk.Press(advance) && Runner.Status == ScriptStatus.Showing
            && Actor(Runner.Speaker) is { } paused)
        {
            paused.Body.Request = 4;
        }
        CheckEnd();
        return true;
    }

    /// <summary>Step one tick over a zone: listen, step the script and actors, then the sounds and the weather.</summary>
    /// <remarks>
    /// <paramref name="animation"/> answers the actors' animation requests.
    /// </remarks>
    public void Tick(
        ZoneEngine stage,
        bool skyDrawn,
        Func<CutSceneActor, IActorMotion> animation)
    {
        stage.Listen();
        AudioKeys keys = stage.Keys;

        Tick(actor =>
        {
            IActorMotion? request = animation(actor);
            return request is not null
                ? keys.Sounding(request, actor.Audio, _actorSounds, actor.Body.Sphere)
                : IActorMotion.Still;
        });

        stage.Audio.HoldMusic = Fade.Fading;
        stage.StepSounds(Camera.Aim);
        stage.StepWeather(skyDrawn, stage.Precipitation, fogLifted: false);
    }

    /// <summary>Step one tick: the bodies, the cameras, the script and the fades.</summary>
    public void Tick(Func<CutSceneActor, IActorMotion> motion)
    {
        bool steering = false;
        foreach (CutSceneActor actor in _actors)
        {
            Body body = actor.Body;
            // Only actors within thirty units of the camera's look-at move.
            if (!body.Near(Camera.Aim, 30f)) continue;

            body.Faded = Fade.Fading;
            body.Movement = Movement;
            body.Pace = 1f;
            steering |= body.Steered;
            body.Step(Stage.World, body.Mortal(motion(actor)));
        }

        Cameras.Step(Camera, _game.Ticker);

        if (!_ending)
        {
            _still = steering ? 0 : _still + 1;
            if (_still >= StillTicks && Runner.Wait == ScriptWait.Move && !Cameras.Busy) Runner.Resume();

            if (_animating is { } speaking)
            {
                _animationTimer = motion(speaking).StateLength;
                _animating = null;
            }
            if (_animationTimer is { } timer)
            {
                _animationTimer = timer > 1 ? timer - 1 : null;
                if (_animationTimer is null && Runner.Wait == ScriptWait.Animation) Runner.Resume();
            }

            Runner.Step();
        }

        Fade.Step();
        foreach (CutSceneActor actor in _actors) actor.Settle();
        if (!_ending && Runner.Wait == ScriptWait.Camera && !Cameras.Busy) Runner.Resume();
        CheckEnd();
        ShowPage(false);
        Box.Step();
    }

    void CheckEnd()
    {
        while (_resumeNow && Runner.Wait == ScriptWait.Animation) { _resumeNow = false; Runner.Resume(); }
        _resumeNow = false;
        if (_ending || Runner.Status != ScriptStatus.Ended) return;

        _ending = true;
        if (Runner.Ending?.Fault is { } ending) _problems.Add(ending);
        Fade.Out(FadePerTick);
    }

    /// <summary>The actors, in the order they were spawned.</summary>
    public IReadOnlyList<CutSceneActor> Actors => _actors;

    /// <summary>The last actor spawned as <paramref name="entity"/>, if any.</summary>
    public CutSceneActor? Actor(RecordId? entity)
        => entity is { } id ? _actors.FindLast(a => a.Entity == id) : null;

    /// <summary>Begin the script and fade in.</summary>
    public void Start()
    {
        Runner.Start();
        Fade.In(FadePerTick, fromBlack: true);
        CheckEnd();
    }

    /// <summary>Ticks an animation request is held.</summary>
    static readonly int StimulusTicks = Cadence.Frames(2);

    sealed class Cues(CutScene scene) : IScriptHost
    {
        public void Cue(ScriptCue cue) => scene.Cue(cue);
    }
}

/// <summary>One actor spawned into a play — its body and its look.</summary>
public sealed class CutSceneActor
{
    int _stimulus;

    /// <summary>How far the eyes sit forward of the body's centre, toward the heading.</summary>
    public const float EyeForward = 0.15f;

    /// <summary>How far the eyes sit below the top of the model.</summary>
    public const float EyeBelowTop = 0.2f;

    /// <summary>
    /// The actor's eye position: its body's centre shifted forward along the heading and up to
    /// just below the top of its scaled model.
    /// </summary>
    public Vector3 Eyes
    {
        get
        {
            Vector3 covered = Body.Sphere.Position;
            float eyeHeight = Look.Height * Look.Scale - EyeBelowTop - Body.ScaledRadius;
            return new Vector3(covered.X + Body.Heading.X * EyeForward,
                covered.Y + eyeHeight,
                covered.Z + Body.Heading.Y * EyeForward);
        }
    }

    internal CutSceneActor(RecordId entity, EntityBody look, Body body)
    {
        Entity = entity;
        Look = look;
        Body = body;
    }

    /// <summary>The entity a play cast this one as.</summary>
    public RecordId Entity { get; }

    /// <summary>Its look.</summary>
    public EntityBody Look { get; }

    /// <summary>Its body in the play.</summary>
    public Body Body { get; }

    /// <summary>Whether it is hidden.</summary>
    public bool Hidden { get; internal set; }

    /// <summary>Its body-part sound gates.</summary>
    public BodyAudio Audio { get; } = new();

    /// <summary>The model of the item it holds, if any.</summary>
    public RecordId? Held { get; internal set; }

    /// <summary>Give an animation request and the ticks to keep it held.</summary>
    internal void Stimulate(int request, int ticks)
    {
        Body.Request = request;
        _stimulus = ticks;
    }

    /// <summary>Settle one tick — a request clears once its ticks are spent.</summary>
    internal void Settle()
    {
        if (_stimulus > 0) _stimulus--;
        else Body.Request = 0;
    }
}
