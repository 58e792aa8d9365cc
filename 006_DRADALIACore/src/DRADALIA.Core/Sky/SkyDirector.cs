using System;
using System.Collections.Generic;
using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The sky, which is no fixed colour but a moving thing chosen by where the hero is.
/// </summary>
public sealed class SkyDirector
{
    private readonly PluginSet _plugins;
    private readonly IRandom _twinkle;
    private readonly FrameGate _twinkleFrame = new(2);
    private readonly Dictionary<RecordId, SkyGradient> _gradients = new();
    private (int Row, int Column)? _chunk;
    private ChunkEntry _entered;
    private SkyGradient _terrain;
    private SkyGradient _rain;

    /// <summary>
    /// The near and far planes the world is drawn between outside a cut scene.
    /// </summary>
    public const float TrekNear = 1f;
    public const float TrekFar = 180f;

    public SkyState State { get; } = new();

    /// <summary>Shown when a chunk's terrain has no sky.</summary>
    public Action<string> Warn { get; set; } = _ => { };

    /// <summary>
    /// How dark the world is drawn.
    /// </summary>
    public float Dim { get; set; } = 1;

    public SkyDirector(PluginSet plugins, GameClock clock, Weather weather, IRandom twinkle)
    {
        _plugins = plugins;
        _twinkle = twinkle;
        Clock = clock;
        Weather = weather;
        SkyRecord plugin = plugins.Singleton<SkyRecord>();
        Objects = new SkyObjects(plugin);
        Clouds = new Clouds(plugin);
        Flare = new LensFlare(plugin);
        weather.SkyChange += ChangeSky;
        _rain = weather.Rules.RainSky is { } id ? Gradient(id) : null;
    }

    public GameClock Clock { get; }
    public Weather Weather { get; }
    public bool Drawn => State.Drawn;
    public SkyObjects Objects { get; }
    public Clouds Clouds { get; }
    public LensFlare Flare { get; }

    /// <summary>Whether the sky is in view at a point's screen coordinates, for where its objects hide.</summary>
    public Func<Vector2, bool> SkyShows { get; set; }

    /// <summary>The clock's shown time of day.</summary>
    public float TimeOfDay => Clock.ShownTimeOfDay;

    /// <summary>Whether a cut scene is playing: planes 0.1 and 125, and no haze.</summary>
    public bool CutScene { get; set; }

    /// <summary>The near and far planes.</summary>
    public (float Near, float Far) Planes => CutScene ? (0.1f, 125f) : (TrekNear, TrekFar);

    /// <summary>The haze's advance.</summary>
    public float FogTime => Weather.FogTime;

    /// <summary>When the lightning flashes the sky white.</summary>
    public bool Flash => Weather.Flash && State.Drawn;

    /// <summary>How strongly the lens flare shows.</summary>
    public float LensFlareValue => Flare.Value;

    /// <summary>Where the moon is, while it is up.</summary>
    public Vector3? Moon => SkyLight.MoonDirection(TimeOfDay, Objects.MoonAzimuth) is { Y: > 0 } m ? m : null;

    /// <summary>Places the sky objects and the clouds alike.</summary>
    public SkyPlacement Placement { get => Objects.Placement; set { Objects.Placement = value; Clouds.Placement = value; } }

    /// <summary>The colours the sky is drawn with at the game's clock.</summary>
    public SkyColors Colors { get; private set; }

    /// <summary>Whether there is a state to draw yet.</summary>
    public bool Applied { get; private set; }

    /// <summary>Where the distance fog begins.</summary>
    public float SceneryFogStart { get; private set; }

    /// <summary>The colour of the sun drawn on the world.</summary>
    public Vector3 SunColor { get; private set; }

    /// <summary>The direction the sun is drawn on the world.</summary>
    public Vector3 SunDirection { get; private set; }

    /// <summary>The ground-plane ambient (SkyLight.BodyAmbient).</summary>
    public Vector3 BodyAmbient => SkyLight.BodyAmbient(Colors);

    /// <summary>
    /// The player stepped onto a chunk. Nothing changes while it is the same chunk.
    /// </summary>
    public void Enter(ChunkEntry chunk)
    {
        if (chunk is null || (chunk.Row == _chunk?.Row && chunk.Column == _chunk?.Column)) return;
        bool first = _chunk is null;
        _chunk = (chunk.Row, chunk.Column);
        _entered = chunk;

        TerrainRecord terrain = TerrainRecord.Find(_plugins, chunk.Terrain);
        if (terrain is not null && Gradient(terrain.Sky) is { } gradient)
        {
            _terrain = gradient;
            State.Enter(gradient, terrain.SkyDrawn, _rain, Weather, first);
        }
        else
        {
            Warn($"No sky for terrain {chunk.Terrain}.");
        }
    }

    /// <summary>Forgets which chunk the sky was read for, so the next <see cref="Enter"/> picks again.</summary>
    public void ClearSky() => _chunk = null;

    /// <summary>Re-chooses the sky for the chunk last entered.</summary>
    public void ChooseAgain()
    {
        ClearSky();
        Enter(_entered);
    }

    /// <summary>
    /// Rain and its end: the rain sky while it rains, the terrain's sky after.
    /// </summary>
    private void ChangeSky(bool rain)
    {
        SkyGradient next = rain ? _rain : _terrain;
        if (next is not null) State.Choose(next, State.Drawn, true);
    }

    /// <summary>The frame's step.</summary>
    public void Step()
    {
        State.Step(1);
        Clouds.Wind = Weather.Wind;
        Clouds.Step(1);
        Vector2 sun = Objects.SunMiddle;
        Flare.Step(sun, SkyShows?.Invoke(sun) ?? false, Colors.Tint.X, State.Drawn, 1);
        Apply();
    }

    /// <summary>The stars twinkle on every second call.</summary>
    public void StepTwinkle()
    {
        if (!_twinkleFrame.Tick()) return;
        if (State is { Current: not null, Drawn: true })
            Objects.Twinkle(_twinkle, TimeOfDay);
    }

    /// <summary>Works out the colours at the clock's state.</summary>
    public void Apply()
    {
        if (State.Current is null) return;
        Colors = SkyColors.At(State.Current, State.Next, State.Change, TimeOfDay, LensFlareValue,
            1f, Dim);
        if (Flash) Colors = Colors.Flashed();
        SceneryFogStart = SkyColors.FogStart(CutScene ? 0f : FogTime);
        SunColor = SkyLight.SunColor(Colors, State.Drawn);
        SunDirection = SkyLight.SunDirection(TimeOfDay);
        Applied = true;
    }

    private SkyGradient Gradient(RecordId image)
    {
        if (_gradients.TryGetValue(image, out var cached)) return cached;
        string file = _plugins.FindAsset(image, "png");
        var read = file is not null ? PngImage.Read(file) : null;
        SkyGradient gradient = read is (SkyGradient.Columns, SkyGradient.Rows, var rgba)
            ? new SkyGradient(rgba) : null;
        return _gradients[image] = gradient;
    }
}
