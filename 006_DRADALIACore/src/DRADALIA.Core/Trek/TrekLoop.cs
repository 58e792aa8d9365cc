using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scenes;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using Dialogue = DRADALIA.Plugins.Records.DialogueRecord;

namespace DRADALIA.Core.Trek;

public sealed class TrekLoop : DRADALIA.Core.MapObjects.IMapObjectHost
{
    /// <summary>Alpha lost per tick going out.</summary>
    public const float TeleportFadeOutPerTick = 30f / 45f;
    /// <summary>Alpha gained per tick coming in.</summary>
    public const float TeleportFadeInPerTick = 30f / 450f;

    /// <summary>Alpha lost (or gained) per tick for the cut-scene fade.</summary>
    public const float CutSceneFadePerTick = 30f / 900f;

    public const string NewJournalEntry = "A new journal entry has been added.";

    /// <summary>The height the last-resort rescue sets the party down from.</summary>
    public const float Lift = 50;

    private readonly ITrekHost _host;
    private readonly FrameGate _drawFrame = new(2);
    private readonly BodyAudio _playerAudio = new();
    private TeleporterObject _pending;
    /// <summary>
    /// The row and column the streamer was last centred on. It is null until the first chunk, so
    /// the first entry doesn't age the memory.
    /// </summary>
    private (int Row, int Column)? _centre;
    private ChunkEntry _chunk;
    private bool _resumed;
    /// <summary>
    /// Breadcrumbs.Kept as it stood at the last rescue.
    /// </summary>
    private int? _rescuedAt;
    /// <summary>
    /// The last script reported as unhandled, so stepping on it again doesn't repeat the message.
    /// </summary>
    private RecordId? _lastScript;
    /// <summary>
    /// Built on the first backdrop page and reused after that.
    /// </summary>
    private TextLayout _font;
    private readonly BodySounds _playerSounds;

    public TrekLoop(GameState game, ITrekHost host, ZoneEngine zone, PlayerMotion player, FollowCamera camera)
    {
        Game = game;
        _host = host;
        Zone = zone;
        Player = player;
        Camera = camera;
        Wanderers = new(game.Plugins);
        Use = new(game, MenuText.From(game.Plugins), this) { World = zone.World, Camera = camera, PlayerRadius = player.Sphere.Radius };
        Hud = new(game);
        Box = DialogueBox.For(game.Plugins);
        // Null when no entity record exists for GameState.Alaron.
        _playerSounds = game.Plugins.TryGet<DRADALIA.Plugins.Records.EntityRecord>(GameState.Alaron)?.Sounds;
        // Wanderers ride the streamer's window: a monster party spawns with its
        // chunk and goes with it.
        zone.Loaded += (_, map) => Wanderers.Load(map, Chunks.MapSet.CellSize, Chunks.World, Game.Memory, Game.Random.Wander);
        zone.Unloading += (_, map) => Wanderers.Unload(map);
    }

    public GameState Game { get; }
    public ZoneEngine Zone { get; }
    public ChunkStreamer Chunks => Zone.Chunks;
    public Wanderers Wanderers { get; }
    public MapObjectUse Use { get; }
    public PlayerMotion Player { get; }
    public FollowCamera Camera { get; }
    public TrekHud Hud { get; }

    public bool HudShown => Conversation == null;

    public IRootMotion PlayerAnimation { get; set; } = IActorMotion.Still;

    /// <summary>The dialogue in progress, if any.</summary>
    public Conversation Conversation { get; private set; }

    public DialogueBox Box { get; }
    public BackdropPage Backdrop { get; private set; }

    /// <summary>The creature closest to the player this tick and how far away.</summary>
    public (Wanderer whom, float distance) Nearest { get; private set; }

    /// <summary>The darker of the two fades, as the brightness the frontend multiplies the frame by.</summary>
    public float Brightness => float.Min(TeleportFade.Brightness, CutSceneFade.Brightness);

    /// <summary>Whether the party is mid-teleport (the frontend reads this, not the fade's mode, so a cut-scene fade doesn't count).</summary>
    public bool Teleporting => _pending != null;

    /// <summary>A cut-scene cued to run over the trek, waiting for its fade to finish before the frontend takes it. Cleared by <see cref="BeginCutScene"/>.</summary>
    public CutSceneLaunch? Cued { get; private set; }

    /// <summary>The ground the player stands on, as a breadcrumb.</summary>
    public Breadcrumb? Standing
    {
        get
        {
            var chunk = Chunks.ChunkAt(Player.Sphere.Position);
            // Null off every chunk, so only chunk ground enters the trail. Ground within a short
            // drop also counts as standing.
            return chunk == null ? null : new Breadcrumb(Chunks.MapSet.Id, chunk.Row, chunk.Column, Player.Sphere.Position - Chunks.Origin(chunk), Player.Heading, Camera.Position - Chunks.Origin(chunk), Player.Grounded || OnGround());
        }
    }

    /// <summary>Trail of ground the player has stood on, for falling out of the world.</summary>
    public Breadcrumbs Breadcrumbs { get; } = new();

    public ScreenFade TeleportFade { get; } = new();
    public ScreenFade CutSceneFade { get; } = new();

    /// <summary>A plugin monster party cued for battle, waiting for its fade to finish before the frontend takes it. Cleared by <see cref="BeginBattle"/>.</summary>
    public BattleSetup CuedBattle { get; private set; }

    public bool AtPlace { get; private set; }

    /// <summary>Picks the trek back up: rebuilds the scene, keys the music for where the party is and eases the cut-scene fade away (<paramref name="fled"/> goes back to a breadcrumb near where the party stood).</summary>
    public void Resume(bool fled = false)
    {
        // Moves the party only when it stands on a chunk, a breadcrumb is found and that
        // breadcrumb's chunk exists in the current map set. Otherwise it stays where it is.
        if (fled && Standing is { } standing && Breadcrumbs.Find(standing, true) is { } point && Chunks.MapSet.Chunk(point.Row, point.Column) is { } chunk)
        {
            var origin = Chunks.Origin(chunk);
            Player.Sphere.Position = origin + point.Local;
            Player.Heading = point.Heading;
            Camera.PlaceAt(origin + point.Eye);
        }
        // A script can rearrange the scene, and the trek must show it rather than the
        // state before it: rebuild, then key the music for where the party is.
        Rebuild();
        var position = Player.Sphere.Position;
        Enter(Chunks.ChunkAt(position));
        // Requested even when Enter returned early because the chunk had not changed.
        Zone.RequestMusic(Chunks.ChunkAt(position));
        Camera.AimAt(position);
        Camera.Snap = 1;
        CutSceneFade.In(CutSceneFadePerTick, fromBlack: true);
        // Set last, so the next StepFades skips one cut-scene fade step and the frame that reads
        // the remembered view still sees the cover.
        _resumed = true;
    }

    public void Begin()
    {
        Zone.Camera = Camera;
        Hud.Start();
        Zone.RequestMusic(Chunks.ChunkAt(Player.Sphere.Position));
        // Off every chunk, the old trail is kept.
        ResetBreadcrumbs();
    }

    private void ResetBreadcrumbs()
    {
        if (Standing is { } ground)
            Breadcrumbs.Reset(ground);
    }

    /// <summary>Puts the party at a kept place: a position within the chunk at the given row and column of a map set.</summary>
    public void Keep(ChunkRef place, Vector3 position, Vector2 heading)
    {
        var set = Game.Plugins.TryGet<MapSetRecord>(place.MapSet);
        // A missing map set or chunk only reports the problem. The party, the map set and AtPlace
        // are left unchanged.
        if (set?.Chunk(place.Row, place.Column) is not { } chunk)
        {
            _host.Transition(new Transition.Say($"{place.MapSet} has no chunk at row {place.Row}, column {place.Column}."));
            return;
        }
        if (set.Id != Chunks.MapSet.Id)
            Zone.ChangeMapSet(set);
        Player.Sphere.Position = Chunks.Origin(chunk) + position;
        Player.Sphere.Velocity = Vector3.Zero;
        Player.Heading = heading;
        // With the centre set here, the next Enter for this chunk neither ages the memory nor
        // updates the streamer.
        _centre = (chunk.Row, chunk.Column);
        AtPlace = true;
    }

    /// <summary>
    /// The sky is told of every chunk, even null. The memory ages only when moving from one centre
    /// to another, never on the first. Music, region, terrain and HUD change only when the chunk
    /// object differs from the last one.
    /// </summary>
    public void Enter(ChunkEntry chunk)
    {
        Zone.Sky.Enter(chunk);
        if (chunk != null && _centre != (chunk.Row, chunk.Column))
        {
            if (_centre != null)
                Game.Memory.Age();
            _centre = (chunk.Row, chunk.Column);
            Chunks.Update(Player.Sphere.Position);
        }
        if (chunk == null || chunk == _chunk)
            return;
        _chunk = chunk;
        Zone.RequestMusic(chunk);
        Zone.EnterRegion(chunk);
        Game.EnterTerrain(chunk.Terrain);
        Hud.Arrive(Game.Terrain(chunk.Terrain)?.SkyDrawn ?? true);
    }

    public TrekStep Tick(Func<PlayerInput> readInput, bool frozen = false)
    {
        StepFades();
        // A cue is handed over only once its fade has finished, and before anything else runs this
        // tick.
        if (Cued != null && !CutSceneFade.Fading)
            return TrekStep.CutScene;
        if (CuedBattle != null && !CutSceneFade.Fading)
            return TrekStep.Battle;
        // A teleport's fade runs on its own: the trek keeps walking through it
        // instead of coming to a full stop. Only a cut-scene's cover, and an
        // open popup, free the trek.
        bool holdMusic = TeleportFade.Fading || CutSceneFade.Fading;
        // Map objects trigger only with no teleport fade and no cut-scene fade going out.
        // Otherwise only camera triggers fire.
        bool darkened = !TeleportFade.Fading && CutSceneFade.Mode != FadeMode.Out;
        Zone.Audio.HoldMusic = holdMusic;
        Enter(Chunks.ChunkAt(Player.Sphere.Position));

        bool conversing = Conversation != null;
        var flag = Game.Flags.Handle(Game.StateFlagsRecord.NewJournalEntry);
        // Flags are processed and the journal notice is shown only when no fade, popup or dialogue
        // is up, so the notice waits rather than showing over them.
        if (!holdMusic && Use.Popup == null && !conversing)
        {
            if (Game.Flags.Dirty)
                Game.Flags.Process();
            if (Game.Flags.Peek(flag))
            {
                Game.Flags.Set(flag, false);
                Use.Tell(NewJournalEntry);
            }
        }

        // The sky counts as drawn when there is no chunk, no terrain or no terrain record.
        Zone.StepWeather(_chunk?.Terrain is not { } terrain || Game.Terrain(terrain) is not { } record || record.SkyDrawn, Zone.Precipitation, fogLifted: false);
        if (Standing is { } standing)
            Breadcrumbs.Tick(standing);
        // Time passes with each movement tick while no popup or dialogue is up.
        if (Use.Popup == null && !conversing)
            Game.PassTime(1);

        // A frozen trek stops here, once the fades, flags, weather and clock have had their tick.
        if (frozen)
            return TrekStep.Frozen;

        var world = Chunks.World;
        var player = Player;
        bool free = !holdMusic;
        var map = Chunks.MapAt(player.Sphere.Position);
        if (map != null)
        {
            var local = player.Sphere.Position - map.Origin;
            if (darkened && !conversing) Use.Touch(map, local); else Use.TouchCameras(map, local);
        }
        // readInput is not called while input is held, so the frontend's input is left unread
        // rather than thrown away.
        var input = holdMusic || Use.Popup != null || conversing ? new PlayerInput(Vector2.Zero, false, false, default, false) : readInput();
        if (!input.Locked && input.Pushed)
            Hud.Raise(false);
        // Taken before the player steps, and moved only when a rescue relocates the party.
        var view = player.Sphere.Position;
        if (Conversation is { With: not null } cast)
            // The keeper faces the player, and holds still while they talk.
            cast.Frame(Camera, world);
        else
            Camera.Step(world, player.Sphere.Position, player.Heading, true);

        // The player's feet, under whatever the actor is doing.
        Zone.Listen();
        var keys = Zone.Keys;
        StepPlayer(world, player, input, Camera, keys.Sounding(PlayerAnimation, _playerAudio, _playerSounds, player.Sphere));
        if (player.FellOut)
        {
            Rescue();
            view = player.Sphere.Position;
        }
        // Where the party stands is where a save puts it back.
        if (Chunks.ChunkAt(player.Sphere.Position) is { } stoodOn)
            Game.Place = new(Chunks.MapSet.Id, stoodOn.Name, player.Sphere.Position - Chunks.Origin(stoodOn), player.Heading);
        if (free && Use.Popup == null && !conversing)
        {
            foreach (var wanderer in Wanderers.Tick(world, player.Sphere.Position, player.Request, Game.Party, Game.Random.Wander, Game.Weather.FogTime))
                // A party that reached the player comes in the way it was seen.
                CueBattle(Battle(BattleSource.Wanderer, wanderer.Map, wanderer.Party, ambush: true) with { AniByte = Wanderers.NoticedAs });
        }

        // Every nearby creature's feet, each sounding from where it stands.
        Nearest = Wanderers.Step(world, player.Sphere, view, Chunks.MapAt(player.Sphere.Position)?.Key, Camera.Aim, wanderer => keys.Sounding(_host.Motion(wanderer), wanderer.Audio, wanderer.Sounds, wanderer.Body.Sphere));
        if (Conversation is { } talk && talk.Tick())
            Refresh();
        // A running dialogue's box ticks too; the player's A-presses advance it (Accept).
        if (Conversation != null)
            Box.Step();
        // Objects the party stepped onto this tick, keyed by the map they came from.
        foreach (var (key, id) in player.Sphere.Trod)
        {
            // Objects from a map the streamer no longer holds are skipped.
            if (Chunks.Map(key) is not { } trodden)
                continue;
            if (darkened && !conversing)
                Use.Tread(trodden, id, player.Sphere.Position - trodden.Origin);
            else
                Use.TreadCamera(trodden, id);
        }
        Use.StepCameras(player.Sphere.Position);
        StepSounds();

        // HUD last, over all of this tick's updates.
        if (HudShown)
        {
            Hud.Enter(Chunks.MapSet);
            var chunk = Chunks.ChunkAt(player.Sphere.Position);
            Hud.Tick(chunk, chunk == null ? player.Sphere.Position : player.Sphere.Position - Chunks.Origin(chunk), Game.Flags);
        }
        // Scene objects are handed out only on ticks the gate passes.
        if (_drawFrame.Tick())
            PutOut();
        return TrekStep.Ran;
    }

    /// <summary>Hands the frontend each scene object the streamer puts out for the current view.</summary>
    private void PutOut()
    {
        var view = SceneView.Aimed(Player.Sphere.Position, Camera.Position, Camera.Aim, ViewCone.Original);
        foreach (var (map, scene) in Chunks.PutOut(in view))
            _host.PutOut(map, scene);
    }

    public static void StepPlayer(CollisionWorld world, PlayerMotion player, PlayerInput input, FollowCamera camera, IRootMotion animation)
    {
        if (input.Orbit)
            camera.Orbit(player.Sphere.Position, input.OrbitStick, moving: input.Free && input.Pushed);
        else
            camera.Follow();
        // The camera anchors on the player only when input is not locked and nothing is pushed.
        if (!input.Locked && !input.Pushed)
            camera.Anchor(player.Sphere.Position);

        player.Step(world, input.Move, camera.LookXZ, animation);
    }

    public void StepSounds() => Zone.StepSounds(Player.Sphere.Position);

    /// <summary>
    /// The teleport fade steps every tick, even on the held tick after a resume. Only the cut-scene
    /// fade is held.
    /// </summary>
    private void StepFades()
    {
        TeleportFade.Step();
        if (_pending is { } teleporter && !TeleportFade.Fading)
        {
            // Cleared before GoThrough, so Teleporting already reads false when the host hears
            // Arrived. The ease back in starts first, so a destination that fails to resolve still
            // fades back to the old place.
            _pending = null;
            TeleportFade.In(TeleportFadeInPerTick, fromBlack: false);
            GoThrough(teleporter);
        }
        if (_resumed)
        {
            // The finished launch's cover holds one more tick, so the
            // tick that takes the remembered view still reads it, then
            // eases away over the returned scene.
            _resumed = false;
            return;
        }
        CutSceneFade.Step();
    }

    private void GoThrough(TeleporterObject teleporter)
    {
        var destination = TeleportArrival.For(Game.Plugins, teleporter);
        if (destination == null)
        {
            _host.Transition(new Transition.Say($"{teleporter.Name} leads to a chunk no plugin has."));
            return;
        }
        // Arriving somewhere new ages the memory and leaves any kept place.
        Game.Memory.Age();
        AtPlace = false;

        // Moving map sets unloads every chunk this one held, voxel objects included;
        // the ground at the far end has to be loaded and the party laid on it before
        // the next tick.
        if (destination.Set.Id != Chunks.MapSet.Id)
        {
            Zone.ChangeMapSet(destination.Set);
            Wanderers.Clear();
        }
        var origin = Chunks.Origin(destination.Chunk);
        var at = origin + destination.Position;
        // Streams the destination in before setting down, so the collision world has ground under
        // the arrival point.
        Chunks.Update(at);
        Use.ClearCameras();
        // Whatever the old place left in the air is dropped on arrival.
        Game.Weather.Forget(Zone.Precipitation);
        Zone.Particles?.KillActive();
        var player = Player;
        // The position before the jump, which Camera.Arrive uses as the place it comes from.
        var party = player.Sphere.Position;
        var radius = player.Sphere.Radius;
        // The first try sets down near the arrival height. When that isn't clear, a second try
        // starts from its result with no height hint.
        var (set, clear) = Body.SetDown(Chunks.World, at, radius, Game.Random.World, near: at.Y - radius);
        if (!clear)
            set = Body.SetDown(Chunks.World, set, radius, Game.Random.World).Item1;
        player.Sphere.Position = set;
        player.Sphere.Velocity = Vector3.Zero;
        if (destination.Heading is { } heading)
            player.Heading = heading;
        // Set before Enter, so Enter neither ages the memory a second time nor updates the
        // streamer again for this chunk.
        _centre = (destination.Chunk.Row, destination.Chunk.Column);
        Enter(destination.Chunk);
        Camera.Arrive(party, player.Sphere.Position, player.Heading, FollowCamera.ModeFor(Game.Plugins, destination.Chunk), destination.Camera is { } camera ? origin + camera : null);
        Zone.Sky.Apply();
        _host.Arrived();
    }

    /// <summary>B-press: pages the HUD when no fade, cue, popup or dialogue holds the screen. Returns <c>true</c> when it did something.</summary>
    public bool PressB()
    {
        if (TeleportFade.Fading || CutSceneFade.Fading || Cued != null || Use.Popup != null || Conversation != null)
            return false;
        Hud.PressB();
        return true;
    }

    /// <summary>
    /// The order matters: a backdrop page, then a popup, then a dialogue each take every press
    /// before the trek sees it.
    /// </summary>
    public PressOutcome Press(MenuAction action, bool frozen = false)
    {
        if (Backdrop is { } spread)
            return Browse(spread, action);
        if (Use.Popup != null)
            return Use.Press(action) ? PressOutcome.Taken : PressOutcome.Ignored;
        if (Conversation is { } conversation)
            return Converse(conversation, action);
        bool faded = Cued != null || CutSceneFade.Fading;
        switch (action)
        {
            // Opening the menu over a cut-scene or a teleport's fade would pop free-trek UI across it.
            case MenuAction.Start: return !faded && !Teleporting ? PressOutcome.MenuOpened : PressOutcome.Ignored;
            // Accept does nothing over a cue, a fade or a frozen trek.
            case MenuAction.Accept when faded || frozen || TeleportFade.Fading: return PressOutcome.Ignored;
            case MenuAction.Accept: return UseNearest() ? PressOutcome.Used : PressOutcome.Ignored;
            // A frozen trek ignores Back without calling PressB.
            case MenuAction.Back: return frozen || !PressB() ? PressOutcome.Ignored : PressOutcome.Taken;
            default: return PressOutcome.Ignored;
        }
    }

    private PressOutcome Converse(Conversation conversation, MenuAction action)
    {
        var runner = conversation.Runner;
        // Only a page that is showing takes presses. Waits and finished runs ignore them.
        if (runner.Status != ScriptStatus.Showing || runner.Page == null)
            return PressOutcome.Ignored;
        switch (action)
        {
            case MenuAction.Up:
            case MenuAction.Down:
                Box.MoveCursor(Ui.MenuActions.Vertical(action));
                _host.ConversationChanged();
                return PressOutcome.Taken;
            case MenuAction.Accept:
                // The box hands the choice to the runner; anything that changed the scene follows.
                if (Box.Accept(runner, conversation.Press) != DialogueAccept.ShowedChoices)
                    Refresh();
                else
                    _host.ConversationChanged(); // the cursor rearmed on the new page
                return PressOutcome.Taken;
            default:
                return PressOutcome.Ignored;
        }
    }

    private PressOutcome Browse(BackdropPage page, MenuAction action)
    {
        var runner = Conversation?.Runner;
        if (page.Closing || runner is not { Status: ScriptStatus.Showing, Page: { } kept })
            return PressOutcome.Ignored;
        // Back ends the page only for Help scripts. Otherwise it is ignored.
        bool back = action == MenuAction.Back && runner.Script.Mode == DialogueMode.Help;
        if (action == MenuAction.Accept || back)
        {
            // B also takes the last option, so a scroll ends from anywhere on the page.
            DialogueBox.Advance(runner, back ? kept.Choices.Count - 1 : page.Highlight);
            Refresh();
            return PressOutcome.Taken;
        }
        if (action is MenuAction.Up or MenuAction.Down)
        {
            page.MoveCursor(Ui.MenuActions.Vertical(action));
            _host.ConversationChanged();
            return PressOutcome.Taken;
        }
        return PressOutcome.Ignored;
    }

    /// <summary>Ages a kept backdrop page out (call once per tick, before reading it).</summary>
    public void StepBackdrop()
    {
        if (Backdrop is not { } page)
            return;
        page.Step();
        if (page.Closed)
            Backdrop = null;
    }

    public bool UseNearest()
    {
        var sphere = Player.Sphere;
        var map = Chunks.MapAt(sphere.Position);
        if (map == null)
            return false;
        (MonsterPartyObject party, Vector3 position, float distance)? candidate = null;
        // A wanderer is offered only if it is on the same map and within reach. Its position is
        // made local to that map's origin, like the player's.
        if (Nearest is { whom: { } whom, distance: var far } && whom.Map == map && Wanderers.Reaches(whom, far, sphere))
            candidate = (whom.Party, whom.Body.Sphere.Position - map.Origin, far);
        return Use.UseNearest(map, sphere.Position - map.Origin, Player.Heading, sphere.Radius, candidate);
    }

    /// <summary>Packages the cued cut-scene (for the frontend to play), and clears it.</summary>
    public CutSceneLaunch BeginCutScene()
    {
        // Throws when nothing is cued. The trek's runtime is freed before the frontend plays the
        // cut-scene.
        var launch = Cued ?? throw new InvalidOperationException("No cut-scene is cued.");
        Cued = null;
        Free();
        return launch;
    }

    /// <summary>Tears down the runtime the loop stood up around the trek (the zone, wanderers, camera anchors).</summary>
    public void Free()
    {
        Zone.Free();
        Wanderers.Clear();
        Nearest = default;
        Use.ClearCameras();
    }

    /// <summary>Hands the frontend every map the streamer regated.</summary>
    public void Regate()
    {
        foreach (var map in Chunks.Regate())
            _host.Regated(map);
    }

    /// <summary>Frees the trek's runtime and streams the scene back in around the player.</summary>
    public void Rebuild()
    {
        // Frees first, so the streamer loads around the player from nothing.
        Free();
        Chunks.Update(Player.Sphere.Position);
        ResetBreadcrumbs();
        Hud.Start();
    }

    /// <summary>Rests the party where it stands: refused where the terrain allows no camping, ambushed by the terrain's campers on a bad roll, otherwise healed, with the camp scene cued if there is one.</summary>
    public CampOutcome Camp()
    {
        var rules = Game.Camping;
        var position = Player.Sphere.Position;
        var here = Chunks.ChunkAt(position);
        var terrain = here != null ? TerrainRecord.Find(Game.Plugins, here.Terrain) : null;
        // With no chunk or no terrain record, the chance is 0 and camping is refused.
        float chance = terrain?.Camp ?? 0f;
        if (chance <= 0f)
            return CampOutcome.Refused;
        // The ambush roll happens only when the terrain has ambushers, so no random draw is taken
        // otherwise.
        if (BattleSetup.CampAmbushers(terrain, Game.Plugins, Game.Party).Count > 0 && Camping.Ambushed(rules, chance, Game.Party, Game.Flags.IsSet, Game.Random.World))
        {
            var (place, terrainId) = Here();
            CueBattle(BattleSetup.CampAmbush(place, terrainId, Game.Plugins, Game.Party));
            return CampOutcome.Ambushed;
        }
        // The party is healed before any scene is looked up, so it is healed even when no camp
        // scene exists.
        Game.Party.CampHeal(rules.Heal, rules.EffectTicks, Game.Random.Combat);
        // The camp scenes' gates are read with the checking flag raised.
        Game.Flags.TrySet(rules.Checking, true);
        var map = Chunks.MapAt(position);
        var scene = map?.Record.Objects.OfType<DialogueObject>().FirstOrDefault(d => d.Enabled is { } gate && rules.Scenes.Contains(gate.Flag) && Game.Flags.Holds(gate));
        Game.Flags.TrySet(rules.Checking, false);
        RecordId? voxel = scene == null ? null : MapRecord.VoxelId(map.Record.Id, scene.Index);
        // The fallback is the campsite map's first dialogue object, taken without checking any
        // gate.
        if (scene == null && Game.Plugins.TryGet<MapRecord>(rules.Campsite) is { } campsite && campsite.Objects.OfType<DialogueObject>().FirstOrDefault() is { } fallback)
        {
            scene = fallback;
            voxel = MapRecord.VoxelId(campsite.Id, fallback.Index);
        }
        if (scene != null && CutSceneLaunch.Of(Game.Plugins, scene, voxel) is { } launch)
            Cue(launch);
        else
            _host.Transition(new Transition.Say("The party camps, but there's no camp scene to show; eight hours would pass."));
        return CampOutcome.Camped;
    }

    /// <summary>Starts a backdrop dialogue (a bulletin or a scroll) unless a dialogue is already running.</summary>
    public void ShowBackdrop(Dialogue script, ScriptStart start = null)
    {
        if (Conversation != null)
            return;
        Conversation = Conversation.Show(Game, script, start ?? new(0), _host, Player);
        Refresh();
    }

    void IMapObjectHost.Talk(LoadedMap map, MonsterPartyObject party)
    {
        // A party that isn't among the loaded wanderers is ignored.
        if (Conversation != null || Wanderers.Of(map, party) is not { } partyOnScreen)
            return;
        if (party.Dialogue is not { } dialogue)
        {
            // A party with nothing to say fights.
            CueBattle(Battle(BattleSource.MonsterParty, map, party, ambush: false) with
            {
                CollisionByte = TalkByte(partyOnScreen.Body.Sphere.Position, partyOnScreen.Body.Heading, Player.Sphere.Position),
            });
            return;
        }
        if (Game.Plugins.TryGet<Dialogue>(dialogue) is { Mode: DialogueMode.Cutscene } script)
        {
            // A cut-scene party is calmed and held while its scene runs over the trek.
            if (party.Flags.HasFlag(PartyFlags.Silent)) return;
            if (Chunks.ChunkAt(Player.Sphere.Position) is not { } chunk) return;
            partyOnScreen.Calmed = true;
            partyOnScreen.Body.Held = true;
            Cue(script, new(0, MapRecord.VoxelId(map.Record.Id, party.Index)), new(Chunks.MapSet.Id, chunk.Row, chunk.Column));
            Game.Flags.TrySetAndProcess(party.Used?.Flag, true);
            return;
        }
        Conversation = Conversation.TalkTo(Game, partyOnScreen, _host, Player);
        Refresh();
    }

    void IMapObjectHost.OpenLoot(ItemPile loot, int gold) => _host.Transition(new Transition.OpenLoot(loot, gold)); void IMapObjectHost.Animate(LoadedMap map, SceneObject actor, int request) => _host.Animate(map, actor, request);

    void IMapObjectHost.Changed(LoadedMap map, SceneObject scene)
    {
        // The streamer refreshes the changed map, then the frontend redraws the object.
        Chunks.Refresh(map);
        _host.Changed(map, scene);
    }

    void IMapObjectHost.Sound(OneShot sound) => Zone.Audio.Play(sound);
    void IMapObjectHost.Explode(Vector3 at) => Particles.Explosion.Start(at, Zone.Lights.Dynamic, Zone.Particles, Game.Plugins.TrySingleton<ExplosionRecord>()?.Texture);

    /// <summary>How the last fall out of the world was rescued.</summary>
    public FallRescue? LastRescue { get; private set; }

    /// <summary>Whether there is upward-facing ground within a short drop below the player.</summary>
    private bool OnGround()
    {
        var position = Player.Sphere.Position;
        // Probes 0.2 units down. With a unit normal, a Y above 0.5 means ground less than 60
        // degrees from flat.
        return SpherePhysics.Sweep(Chunks.World, position, position - new Vector3(0, 0.2f, 0), Player.Sphere.Radius, false, out _, out var normal) && normal.Y > 0.5f;
    }

    // Puts a party that fell out of the world back on solid ground: on any ground below it,
    // else at the last breadcrumb, else set down from the lift height.
    private void Rescue()
    {
        var player = Player;
        var from = player.Sphere.Position;
        var radius = player.Sphere.Radius;
        // Setting down again from the same trail would only repeat the fall.
        bool again = _rescuedAt == Breadcrumbs.Kept;
        _rescuedAt = Breadcrumbs.Kept;
        Vector3? eye = null;
        // The spot below is taken only when the set-down is clear and lands no lower than -Lift.
        if (!again && Body.SetDown(Chunks.World, from, radius, Game.Random.World) is (var down, true) && down.Y >= -Lift)
        {
            player.Sphere.Position = down;
            LastRescue = FallRescue.SetDown;
        }
        else if (Breadcrumbs.Rescue(Chunks.MapSet.Id) is { } ground && Chunks.MapSet.Chunk(ground.Row, ground.Column) is { } home)
        {
            var origin = Chunks.Origin(home);
            player.Sphere.Position = origin + ground.Local;
            player.Heading = ground.Heading;
            eye = origin + ground.Eye;
            LastRescue = FallRescue.Breadcrumb;
            _host.Transition(new Transition.Say("Fell out of the world: back where you last stood."));
        }
        else
        {
            // Streams chunks in at the lift height first, so the set-down there has ground to
            // find.
            Chunks.Update(@from with { Y = Lift });
            player.Sphere.Position = Body.SetDown(Chunks.World, @from with { Y = Lift }, radius, Game.Random.World).Item1;
            LastRescue = FallRescue.Lifted;
        }
        player.Sphere.Velocity = Vector3.Zero;
        // Stream around the landing first, so the tick takes its chunk, weather and
        // music from where the party stands rather than from the spot fallen from.
        var landed = player.Sphere.Position;
        Chunks.Update(landed);
        var chunk = Chunks.ChunkAt(landed);
        Enter(chunk);
        Use.ClearCameras();
        // With no chunk under the landing, the camera keeps its current mode.
        Camera.Arrive(from, landed, player.Heading, chunk == null ? Camera.Mode : FollowCamera.ModeFor(Game.Plugins, chunk), eye);
        _host.Arrived();
    }

    /// <summary>Carries out a script's transitions for the trek: a <see cref="Transition.StartBattle"/> cues the battle on the trek's own fade,
    /// everything else goes to the host.</summary>
    private sealed class Carrier(TrekLoop trek) : ITransitionHost
    {
        public void Transition(Transition next)
        {
            if (next is Transition.StartBattle { Setup: var battle })
                trek.CueBattle(battle);
            else
                trek._host.Transition(next);
        }
    }

    /// <summary>Cues a cut-scene to run once the cut-scene fade is out, unless a cut-scene or battle is already cued.</summary>
    public void Cue(CutSceneLaunch launch)
    {
        // The first cue wins. The fade out starts only when this cue is taken.
        if (Cued != null || CuedBattle != null)
            return;
        Cued = launch;
        CutSceneFade.Out(CutSceneFadePerTick);
    }

    /// <summary>Cues a dialogue script's cut-scene on the given stage.</summary>
    public void Cue(Dialogue script, ScriptStart start, ChunkRef stage) => Cue(new CutSceneLaunch(script, start, stage));

    /// <summary>Cues a battle to begin once the cut-scene fade is out, unless a cut-scene or battle is already cued.</summary>
    public void CueBattle(BattleSetup setup)
    {
        if (Cued != null || CuedBattle != null)
            return;
        CuedBattle = setup;
        CutSceneFade.Out(CutSceneFadePerTick);
    }

    /// <summary>Takes the cued battle (for the frontend to fight), clears it and stops the trek's music.</summary>
    public BattleSetup BeginBattle()
    {
        var setup = CuedBattle ?? throw new InvalidOperationException("No battle is cued.");
        CuedBattle = null;
        Free();
        // Music stops after the runtime is freed.
        Zone.Audio.StopMusic();
        return setup;
    }

    public void CarryOut(IEnumerable<Transition> next) => Transition.CarryOut(Game, new Carrier(this), next);

    /// <summary>Brings the running dialogue's display up to date: a finished one is ended and its outcome carried out, a running one shows its page.</summary>
    public void Refresh()
    {
        if (Conversation is not { } conversation)
            return;
        var runner = conversation.Runner;
        // A conversation shows only timed waits; any other is logged and passed over.
        while (runner.Status == ScriptStatus.Waiting && runner.Wait.GetValueOrDefault() != ScriptWait.Timer)
        {
            _host.Log($"{runner.Script.Id} waits for {runner.Wait}, which a conversation can't show; going on.");
            runner.Resume();
        }
        if (conversation.Ended)
        {
            // The conversation is ended before it is cleared. The backdrop only starts closing
            // here, and StepBackdrop drops it once it has closed.
            conversation.End(Wanderers, Camera);
            Conversation = null;
            Backdrop?.Close();
            // The scene is rebuilt before the script's transitions are carried out.
            if (conversation.RebuildsTrek)
                Rebuild();
            _host.ConversationChanged();
            var ending = conversation.Runner.Ending;
            if (ending.Fault is { } fault)
                _host.Warn($"{conversation.Runner.Script.Id}: {fault}");
            (RecordId, MonsterPartyObject)? party = conversation.With is { } wanderer ? (MapRecord.VoxelId(wanderer.Map.Record.Id, wanderer.Party.Index), wanderer.Party) : null;
            CarryOut(Transition.AfterScript(Game, ending, conversation.Keeper, Here(), party));
            return;
        }
        if (conversation.ShowsBackdrop)
        {
            // A page is made only when there is none or the current one is closing. An open page
            // is reused.
            if (Backdrop is not { Closing: false })
                Backdrop = new BackdropPage(_font ??= new TextLayout(Game.Plugins.Get<FontRecord>(RecordId.Decimal("font", 0))), BackdropStyle.For(runner.Script.Backdrop));
            if (runner is { Status: ScriptStatus.Showing, Page: { } page })
                Backdrop.Show(page);
        }
        else if (runner is { Status: ScriptStatus.Showing, Page: { } page })
            Box.Show(page);
        _host.ConversationChanged();
    }

    /// <summary>
    /// Any request not listed gives 0.
    /// </summary>
    public static int AniByte(int request) => request switch { 3 => 3, 2 => 2, 25 => 1, _ => 0 };
    /// <summary>
    /// Projects the party's heading out to the player's distance and returns 0 when that point lies
    /// closer to the player than the range, which means the player is within 60 degrees of the
    /// heading. Example: party at the origin heading (1,0) and player at (3,0,1) give a range of
    /// about 3.16 and a gap of about 1.01, so 0; a player at (-3,0,0) gives a gap of 6, so 1. A
    /// zero heading normalizes to NaN, the comparison is false and the result is 1.
    /// </summary>
    public static int TalkByte(Vector3 party, Vector2 heading, Vector3 player)
    {
        var range = Vector3.Distance(party, player);
        var standing = party + Vector3.Normalize(new(heading.X, 0, heading.Y)) * range;
        return Vector3.Distance(standing, player) < range ? 0 : 1;
    }

    public System.ValueTuple<ChunkRef, int?> Here()
    {
        var chunk = Chunks.ChunkAt(Player.Sphere.Position);
        // Off every chunk, this returns a default place and no terrain.
        return chunk != null ? new(new(Chunks.MapSet.Id, chunk.Row, chunk.Column), chunk.Terrain) : default;
    }

    /// <summary>A battle against a map's monster party, set where the player stands.</summary>
    private BattleSetup Battle(BattleSource source, LoadedMap map, MonsterPartyObject party, bool ambush)
    {
        var (place, terrain) = Here();
        return BattleSetup.WithParty(source, MapRecord.VoxelId(map.Record.Id, party.Index), party, place, terrain, ambush);
    }

    void IMapObjectHost.Teleport(LoadedMap from, TeleporterObject teleporter)
    {
        // Ignored while the teleport fade runs in either direction.
        if (TeleportFade.Fading)
            return;
        // The destination slot is looked up at the fade's end, on the tick that starts the ease back in.
        _pending = teleporter;
        TeleportFade.Out(TeleportFadeOutPerTick);
    }

    /// <summary>
    /// The order matters: a conversation script takes the box, then a cut-scene is cued, then a
    /// sign or help page opens. Anything else is only reported.
    /// </summary>
    void IMapObjectHost.StartScript(LoadedMap map, DialogueObject dialogue)
    {
        if (Conversation != null)
            return;
        var voxel = MapRecord.VoxelId(map.Record.Id, dialogue.Index);
        if (Game.Plugins.TryGet<Dialogue>(dialogue.Script) is { Mode: DialogueMode.Conversation } conversation)
        {
            // A conversation runs in the dialogue box over the trek.
            Conversation = Conversation.Show(Game, conversation, new(dialogue.RefPointBase, voxel), _host, Player);
            Refresh();
            return;
        }
        // A cut-scene dialogue is cued to run over the trek.
        if (CutSceneLaunch.Of(Game.Plugins, dialogue, voxel) is { } cutscene)
        {
            Cue(cutscene);
            return;
        }
        var script = Game.Plugins.TryGet<Dialogue>(dialogue.Script);
        if (script is { Mode: DialogueMode.Sign or DialogueMode.Help })
        {
            ShowBackdrop(script, new(dialogue.RefPointBase, voxel));
            return;
        }
        // The same script reports only once in a row. A different script re-arms the message.
        if (_lastScript == dialogue.Script)
            return;
        _lastScript = dialogue.Script;
        _host.Transition(new Transition.Say($"{dialogue.Name} would start {dialogue.Script}."));
    }
}
