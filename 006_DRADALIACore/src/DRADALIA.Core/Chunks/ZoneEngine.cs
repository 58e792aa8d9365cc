using System.Numerics;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Lights;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Sky;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Chunks;

/// Everything kept alive while a zone map set is staged: the streamer and its
/// collision world, the chunks' sounds and lights, weather, music,
/// precipitation and the sky.
public sealed class ZoneEngine
{
    private readonly Shared _shared;

    /// <summary>
    /// Audio falls back to silent output. A root engine gets its own Shared; only Stage passes one
    /// on.
    /// </summary>
    public ZoneEngine(GameState game, ChunkStreamer chunks, GameAudio? audio = null, ParticleHead? particles = null)
        : this(game, chunks, particles, new Shared(game, audio ?? GameAudio.Silent(game.Plugins)), null)
    {
    }

    private ZoneEngine(GameState game, ChunkStreamer chunks, ParticleHead? particles, Shared shared,
        Func<ChunkKey?>? part)
    {
        Game = game;
        Chunks = chunks;
        Particles = particles;
        _shared = shared;
        // The particles collide against this streamer's world. A staged engine points them at the
        // same world, because Stage hands its world on.
        if (particles is not null)
            particles.World = chunks.World;
        // The camera and the visible world are read through lambdas at each use, so Camera may be
        // set later. Until then the aim is the default and the look is along x.
        if (particles is not null)
            Precipitation = new WeatherParticles(particles, game.Weather.Rules, game.Random.Cosmetic,
                () => Camera?.Aim ?? default, () => Camera?.LookXZ ?? Vector2.UnitX,
                () => Chunks.Visible, part);
        // Lights belong to each engine. Sounds are shared, so a staged engine's chunks load into
        // the same sounds as the root's.
        Lights = new WorldLights(game.Random.Cosmetic) { World = chunks.World };
        // Subscribers hear of a load before sounds and lights take the map, and of an unload
        // before they drop it.
        chunks.Loaded += (chunk, map) => { Loaded?.Invoke(chunk, map); Sounds.Load(map); Lights.Load(map); };
        chunks.Unloading += (chunk, map) => { Unloading?.Invoke(chunk, map); Sounds.Unload(map); Lights.Unload(map); };
    }

    public GameState Game { get; }
    public ChunkStreamer Chunks { get; }
    public CollisionWorld World => Chunks.World;
    /// <summary>
    /// True once the streamer holds any chunk.
    /// </summary>
    public bool WorldLoaded => Chunks.All.Any();
    /// The streamer's visibility world.
    public VisibleWorld Visible => Chunks.Visible;

    public event Action<ChunkEntry, LoadedMap>? Loaded;
    public event Action<ChunkEntry, LoadedMap>? Unloading;

    /// The camera that faces the zone.
    public FollowCamera? Camera { get; set; }

    public GameAudio Audio => _shared.Audio;
    public MapSounds Sounds => _shared.Sounds;
    public AudioKeys Keys => _shared.Keys;
    public WeatherSounds WeatherSounds => _shared.WeatherSounds;

    /// The sky director shared by every engine staged from this one.
    public SkyDirector Sky => _shared.Sky;

    /// The lights of every loaded chunk, loaded and unloaded with the chunks.
    public WorldLights Lights { get; }

    /// Null when the zone runs without particles; then there is no
    /// precipitation either.
    public ParticleHead? Particles { get; }

    /// The precipitation layer. Non-null whenever Particles is.
    public WeatherParticles? Precipitation { get; }

    /// Hands the music slot the map set's music for the given chunk.
    public void RequestMusic(ChunkEntry chunk) =>
        Audio.Music = MapMusic.For(Chunks.MapSet, chunk, Game.Random.Cosmetic);

    /// Sets the flag of the chunk's region when one is found; returns false and
    /// writes nothing otherwise.
    public bool EnterRegion(ChunkEntry chunk)
    {
        if (chunk.RegionFound(Game.Plugins, Chunks.MapSet.Id) is not { } region)
            return false;
        Game.Flags.Set(region, true);
        return true;
    }

    /// Advances the weather: the sky frame and any thunder on the frames the
    /// gate lets through, then the weather draw and its sounds, and the sky.
    public void StepWeather(bool skyDrawn, IPrecipitationEmitters? emitters, bool fogLifted = false)
    {
        Weather weather = Game.Weather;
        // The gate lives in Shared, so every engine staged from one root ticks the same count.
        if (_shared.SkyFrame.Tick())
        {
            weather.SkyFrame(skyDrawn, Game.Random.Cosmetic);
            if (weather.Thunder is { } thunder)
                WeatherSounds.Thunder(thunder);
        }
        weather.Draw(skyDrawn, 1, emitters, fogLifted);
        WeatherSounds.Step(weather);
        Sky.Step();
        Sky.StepTwinkle();
    }

    /// Feeds the camera's eye and aim to the audio listener.
    public void Listen()
    {
        // Camera must be set before Listen, StepSounds and BeginLightFrame, because they
        // dereference it unchecked.
        Keys.Eye = Camera!.Position;
        Keys.Aim = Camera.Aim;
    }

    /// Steps every loaded chunk's ambient sounds at the listener.
    public void StepSounds(Vector3 listener) =>
        Sounds.Step(listener, Camera!.Position, Camera.Aim);

    /// Sets the lights' frame inputs and begins their frame. Call once per
    /// rendered frame after the camera has updated.
    public void BeginLightFrame(float fade)
    {
        bool sky = Sky.Drawn;
        Lights.Fade = fade;
        Lights.Eye = Camera!.Position;
        Lights.Sun = sky;
        // The moon lights only when the sky is drawn.
        Lights.Moon = sky ? Sky.Moon : null;
        Lights.BeginFrame(1);
    }

    public void Free()
    {
        // The world, visibility and sounds are shared with staged engines, so freeing one clears
        // them for all of them.
        Chunks.Clear();
        World.Clear();
        Visible?.Clear();
        Sounds.Clear();
        Game.Weather.Forget(Precipitation);
        Precipitation?.Clear();
    }

    /// Switches the streamer to another map set and clears the collision world,
    /// the visibility world and the dynamic lights.
    public void ChangeMapSet(MapSetRecord set)
    {
        Chunks.Change(set);
        World.Clear();
        Visible?.Clear();
        Lights.Dynamic.Clear();
    }

    /// Tears the engine down together with its precipitation and particles.
    public void End()
    {
        // Precipitation is forgotten before Free runs. The particles are also shared with staged
        // engines.
        Game.Weather.Forget(Precipitation);
        Precipitation?.Clear();
        Particles?.Clear();
        Free();
    }

    /// An engine for another map set over this one's world, visibility,
    /// particles and shared session state.
    public ZoneEngine Stage(MapSetRecord set)
    {
        // The new streamer writes into this engine's collision and visibility worlds. Its
        // precipitation follows its own centre.
        ChunkStreamer chunks = new(Game.Plugins, Game, World, set, Visible);
        return new ZoneEngine(Game, chunks, Particles, _shared, () => chunks.Centre);
    }

    /// The session state every engine staged from one root shares: audio,
    /// sounds, weather sounds, the sky director and its frame gate.
    private sealed class Shared
    {
        public Shared(GameState game, GameAudio audio)
        {
            Audio = audio;
            Sounds = new MapSounds(audio, game.Random.Cosmetic, o => MapObjectPresence.There(o, f => game.Flags.IsSet(f)));
            Keys = new AudioKeys(audio, game.Sounds, game.Random.Cosmetic);
            WeatherSounds = new WeatherSounds(audio, game.Sounds);
            Sky = new SkyDirector(game.Plugins, game.Clock, game.Weather, game.Random.Twinkle);
            SkyFrame = new FrameGate(2);
        }

        public GameAudio Audio { get; }
        public MapSounds Sounds { get; }
        public AudioKeys Keys { get; }
        public WeatherSounds WeatherSounds { get; }
        public SkyDirector Sky { get; }
        public FrameGate SkyFrame { get; }
    }
}
