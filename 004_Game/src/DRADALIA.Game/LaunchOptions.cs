/*
 * Reads the parsed command line as a map from option name to text and turns each option into a
 * typed value, which is usually null or a fixed default when the option is absent. Values are
 * parsed each time a property is read, with the invariant culture, so malformed text throws at
 * that read and not in Parse. SetTimeOfDay, SetFlags and ForceWeather apply options straight to a
 * GameState. LaunchSettings takes the settings options once, lays them over copies of the player's
 * settings in Over and Session, and in Changed drops each one whose setting the player has changed
 * since its last snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Core;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Sky;
using DRADALIA.Views;
using Godot;

namespace DRADALIA.Game;

/// <summary>
/// The command line, as the options it was given and what any of them means to the
/// game.
/// </summary>
public sealed class LaunchOptions
{
    /// <summary>
    /// Option name to its raw text; every property below reads from this map and nothing is cached.
    /// </summary>
    private Dictionary<string, string> values;
    public LaunchOptions(Dictionary<string, string> values)
    {
        this.values = values;
    }
    public static LaunchOptions Parse(string[] args)
    {
        return new LaunchOptions(CommandLine.Parse(args));
    }
    /// <summary>
    /// The same line, keeping only its screenshot options.
    /// </summary>
    public LaunchOptions OnlyScreenshot()
    {
        // Only those two keys survive, and they still count as starting elsewhere in PlaysOpening,
        // so a screenshot line skips the opening; with neither key the map is empty and the
        // opening plays.
        return new LaunchOptions(values.Where(a => a.Key is "screenshot" or "ui-screenshot").ToDictionary());
    }
    private string Text(string name)
    {
        return values.GetValueOrDefault(name);
    }
    private float? Number(string name)
    {
        if (!values.TryGetValue(name, out var text))
            return null;
        // Text that is not a number, as in "--pitch abc", throws FormatException when the property
        // is read.
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
    private int? Integer(string name)
    {
        if (!values.TryGetValue(name, out var text))
            return null;
        return int.Parse(text, CultureInfo.InvariantCulture);
    }
    public string Save
    {
        get
        {
            return Text("save");
        }
    }
    public int? Set
    {
        get
        {
            return Integer("set");
        }
    }
    /// <summary>
    /// Whether to play the opening cut-scene: <c>on</c> or <c>off</c>, otherwise only
    /// when no option starts the game somewhere else.
    /// </summary>
    public bool PlaysOpening
    {
        get
        {
            // Only the presence of these keys matters, not their values: "--save x" alone gives
            // false, "--opening on --save x" gives true, and "--time 12" alone still gives true
            // because time is not in the list.
            return Text("opening") switch
            {
                "on" => true,
                "off" => false,
                _ => !values.Keys.Any(k => k is "save" or "hold" or "menu" or "set" or "fly" or "chunk" or "flags" or "press" or "at" or "cutscene" or "cinematic" or "battle" or "frames" or "screenshot" or "ui-screenshot"),
            };
        }
    }
    /// <summary>
    /// Whether to show the title before the opening.
    /// </summary>
    public bool ShowsTitle
    {
        get
        {
            // With no --title, the title shows only when the opening plays by default, so
            // "--opening on" plays the opening without it; any value other than "off", "logo"
            // included, shows it.
            return Text("title") switch
            {
                "off" => false,
                null => PlaysOpening && !values.ContainsKey("opening"),
                _ => true,
            };
        }
    }
    /// <summary>Whether to play the title cards; <c>logo</c> leaves them out.</summary>
    public bool TitleCards
    {
        get
        {
            // A missing --title reads as null, which is not "logo", so the cards play by default.
            return Text("title") != "logo";
        }
    }
    public bool PlacesPlayer
    {
        get
        {
            // Key presence alone decides this, so an empty --at still counts as placing the
            // player.
            return values.ContainsKey("chunk") || values.ContainsKey("at");
        }
    }
    public string Chunk
    {
        get
        {
            return Text("chunk");
        }
    }
    public float[] At
    {
        get
        {
            var text = Text("at");

            // The text is split into numbers by CommandLine.Floats, and null means the option was
            // not given.
            return text != null ? CommandLine.Floats(text) : null;
        }
    }
    public float? Yaw
    {
        get
        {
            return Number("yaw");
        }
    }
    public float Pitch
    {
        get
        {
            // Without --pitch the camera is tilted to -15.
            return Number("pitch") ?? -15;
        }
    }
    public float? Distance
    {
        get
        {
            return Number("distance");
        }
    }
    public CameraMode? Camera
    {
        get
        {
            var text = Text("camera");

            // The mode name is matched without regard to case; a name that matches no CameraMode
            // throws.
            return text != null ? Enum.Parse<CameraMode>(text, true) : null;
        }
    }
    public float? Pace
    {
        get
        {
            return Number("pace");
        }
    }
    /// <summary>How movement works for this run; <c>--movement smoother</c> picks the smoothed mode.</summary>
    public MovementMode? Movement
    {
        get
        {
            var text = Text("movement");

            // "smoother" is checked first, in any case, and maps to Modern; any other text must
            // name a MovementMode, case ignored, or it throws.
            return text != null ? text.Equals("smoother", StringComparison.OrdinalIgnoreCase) ? MovementMode.Modern : Enum.Parse<MovementMode>(text, true) : null;
        }
    }
    public float? Time
    {
        get
        {
            return Number("time");
        }
    }
    public IEnumerable<int> Flags
    {
        get
        {
            // Absent or empty text yields no flags, and empty entries are dropped, so "3,,7" gives
            // 3 and 7; the numbers are parsed only as the sequence is enumerated.
            return (Text("flags") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(f => int.Parse(f, CultureInfo.InvariantCulture));
        }
    }
    public bool PointLights
    {
        get
        {
            // Lights stay on for any value but exactly "off", and also when the option is absent.
            return Text("lights") != "off";
        }
    }
    public bool SpellFx
    {
        get
        {
            return Text("spell-fx") != "off";
        }
    }
    public void SetTimeOfDay(GameState game)
    {
        // The clock is left alone unless --time was given.
        if (Time is {} time)
            game.Clock.SetTimeOfDay(time);
    }
    public void SetFlags(GameState game)
    {
        foreach (var flag in Flags)
            game.Flags.Set(flag, true);
    }
    public SkyPlacement? SkyPlacement
    {
        get
        {
            // Any value other than "original", even a misspelt one, selects Projected.
            return Text("sky") switch 
            {
                null => null,
                "original" => DRADALIA.Core.Sky.SkyPlacement.Original,
                _ => DRADALIA.Core.Sky.SkyPlacement.Projected,
            };
        }
    }
    public float? ObjectDistance
    {
        get
        {
            return Number("object-distance");
        }
    }
    public bool? ExtendedDrawDistance
    {
        get
        {
            // Only "extended" turns it on; any other given value turns it off, and absence leaves
            // the setting untouched.
            return Text("draw-distance") switch
            {
                null => null,
                "extended" => true,
                _ => false,
            };
        }
    }
    public bool? NearestDetail
    {
        get
        {
            return Text("detail") switch
            {
                null => null,
                "nearest" => true,
                _ => false,
            };
        }
    }
    public float? PrecipitationDensity
    {
        get
        {
            return Number("precipitation");
        }
    }
    public int? UiLines
    {
        get
        {
            return Integer("ui-lines");
        }
    }
    public AuraTurns? SpellAuras
    {
        get
        {
            // "each" gives per-character auras; any other value gives Battle.
            return Text("spell-auras") switch 
            {
                null => null,
                "each" => AuraTurns.EachCharacter,
                _ => AuraTurns.Battle,
            };
        }
    }
    public string Weather
    {
        get
        {
            return Text("weather");
        }
    }
    public float[] Fly
    {
        get
        {
            var text = Text("fly");

            return text != null ? CommandLine.Floats(text) : null;
        }
    }
    public string Menu
    {
        get
        {
            return Text("menu");
        }
    }
    public string Hold
    {
        get
        {
            return Text("hold");
        }
    }
    public string Press
    {
        get
        {
            return Text("press");
        }
    }
    public RecordId? CutScene
    {
        get
        {
            var text = Text("cutscene");

            return text != null ? RecordId.Parse(text) : null;
        }
    }
    public string Battle
    {
        get
        {
            return Text("battle");
        }
    }
    public string Radar
    {
        get
        {
            return Text("radar");
        }
    }
    public string Cinematic
    {
        get
        {
            return Text("cinematic");
        }
    }
    public string Screenshot
    {
        get
        {
            return Text("screenshot");
        }
    }
    public string UiScreenshot
    {
        get
        {
            return Text("ui-screenshot");
        }
    }
    public int Frames
    {
        get
        {
            // Zero when --frames is absent.
            return Integer("frames") ?? 0;
        }
    }
    /// <summary>
    /// Forces the weather named by <c>--weather</c>: rain, snow, fog or clear, with
    /// optional numbers after a comma.
    /// </summary>
    public static void ForceWeather(GameState game, string text)
    {
        var weather = game.Weather;
        // The part of day is taken from the clock before the kind is checked, so it is set even
        // when the name is rejected.
        weather.PartOfDay = game.Clock.Date.PartOfDay;
        // Fields after the kind are positional: "rain,0.8" gives parts "rain" and "0.8", so
        // Part(1, 0.5f) reads 0.8 and Part(2, 0.2f) falls back to 0.2.
        var parts = text.Split(',');

        float Part(int i, float fallback)
        {
            // An index past the end takes the fallback, so only the fields actually written are
            // parsed.
            return parts.Length <= i ? fallback : float.Parse(parts[i], CultureInfo.InvariantCulture);
        }

        switch (parts[0])
        {
            case "rain":
                weather.Force(WeatherKind.Precipitation, Precipitation.Rain, Part(1, 0.5f), Part(2, 0.2f));
                return;
            case "snow":
                weather.Force(WeatherKind.Precipitation, Precipitation.Snow, Part(1, 0.5f), Part(2, 0.2f));
                return;
            case "fog":
                // Fog takes only one number, which goes to the last argument; precipitation and
                // the first number are fixed.
                weather.Force(WeatherKind.Fog, Precipitation.Rain, 0.5f, Part(1, 0.5f));
                return;
            case "clear":
                // Clear takes no numbers; anything after its comma is ignored.
                weather.Force(WeatherKind.Clear, Precipitation.Rain, 0.5f, 0.2f);
                return;
            default:
                // An unknown kind only warns, and the weather keeps whatever it had apart from the
                // part of day.
                GD.PushWarning("--weather " + text + ": give rain, snow, fog or clear.");
                return;
        }
    }
}
/// <summary>
/// The run's own switches, laid over a copy of the settings file for the run; a
/// switch is dropped once the player changes that setting.
/// </summary>
public sealed class LaunchSettings
{
    private SkyPlacement? _sky;
    private float? _objectDistance;
    private bool? _extendedDrawDistance;
    private bool? _nearestDetail;
    private float? _precipitation;
    private int? _uiLines;
    private AuraTurns? _spellAuras;
    private float? _pace;
    private MovementMode? _movement;
    private Settings _seen;
    /// <summary>
    /// Each nullable field is one switch from the line, null when it was not given; _seen is the
    /// baseline Changed compares the player's settings against.
    /// </summary>
    public LaunchSettings(LaunchOptions options, Settings player)
    {
        _sky = options.SkyPlacement;
        _objectDistance = options.ObjectDistance;
        _extendedDrawDistance = options.ExtendedDrawDistance;
        _nearestDetail = options.NearestDetail;
        _precipitation = options.PrecipitationDensity;
        _uiLines = options.UiLines;
        _spellAuras = options.SpellAuras;
        _pace = options.Pace;
        _movement = options.Movement;
        _seen = player.Copy();
    }
    public Settings Over(Settings player)
    {
        // Pace is not laid on here; it reaches only the SessionSettings built in Session.
        var settings = player.Copy();
        if (_sky is {} sky)
            settings.SkyPlacement = sky;
        if (_objectDistance is {} distance)
            settings.ObjectDistance = distance;
        if (_extendedDrawDistance is {} extended)
            settings.ExtendedDrawDistance = extended;
        if (_nearestDetail is {} nearest)
            settings.NearestDetail = nearest;
        if (_precipitation is {} density)
            settings.PrecipitationDensity = density;
        if (_uiLines is {} lines)
            settings.UiLines = lines;
        if (_spellAuras is {} auras)
            settings.SpellAuras = auras;
        if (_movement is {} movement)
            settings.Movement = movement;

        return settings;
    }
    public SessionSettings Session(Settings player)
    {
        var settings = SessionSettings.From(Over(player));

        // Only Pace is replaced in the record, and only while the --pace switch is still held.
        return _pace is {} pace ? settings with { Pace = pace } : settings;
    }
    public void Changed(Settings player)
    {
        // Once a field is nulled it stays null, so the player's own value wins from then on even
        // if they set it back.
        if (player.SkyPlacement != _seen.SkyPlacement)
            _sky = null;
        if (player.ObjectDistance != _seen.ObjectDistance)
            _objectDistance = null;
        if (player.ExtendedDrawDistance != _seen.ExtendedDrawDistance)
            _extendedDrawDistance = null;
        if (player.NearestDetail != _seen.NearestDetail)
            _nearestDetail = null;
        if (player.PrecipitationDensity != _seen.PrecipitationDensity)
            _precipitation = null;
        if (player.UiLines != _seen.UiLines)
            _uiLines = null;
        if (player.SpellAuras != _seen.SpellAuras)
            _spellAuras = null;
        // The pace switch is dropped when the player's BriskPace setting changes.
        if (player.BriskPace != _seen.BriskPace)
            _pace = null;
        if (player.Movement != _seen.Movement)
            _movement = null;
        // The baseline moves to the current settings, so the next call detects only changes made
        // after this one.
        _seen = player.Copy();
    }
}
