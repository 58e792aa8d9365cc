using System;
using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Calendar;

/// <summary>
/// GameClock — the game's time in ticks, 60 a second, wrapping at Year. Date decodes season,
/// week, day of week and hour; the shown time of day can slide away from the real one and back.
/// </summary>
public sealed class GameClock
{
    /// <summary>Clock units per second.</summary>
    public const int TicksPerSecond = 60;

    /// <summary>
    /// One hour is 216,000 units, which is 3,000 ticks at DaySpeed 72. Year comes to 1,741,824,000,
    /// which still fits in both uint and int.
    /// </summary>
    public const uint Hour = 60 * 60 * TicksPerSecond;
    public const uint Day = 24 * Hour;
    public const uint Week = 7 * Day;
    public const uint Season = 8 * Week;
    public const uint Year = 6 * Season;

    /// <summary>Clock units added for every game tick.</summary>
    public const int DaySpeed = 72;

    private float _offsetGoal;
    private float _offsetRate;

    /// <summary>Clock units since the start of the year, below Year.</summary>
    public uint Time { get; set; }

    /// <summary>A new game's clock: noon of the third day of the seventh week.</summary>
    public static GameClock NewGame() => new() { Time = 6 * Week + 2 * Day + 12 * Hour };

    /// <summary>The fraction of the day that has passed, 0 to 1.</summary>
    public float TimeOfDay => Time % Day / (float)Day;

    /// <summary>Season, week of the season, day of the week and hour.</summary>
    public CalendarDate Date => new((int)(Time / Season), (int)(Time % Season / Week),
                                    (int)(Time % Week / Day), (int)(Time % Day / Hour));

    /// <summary>Advances the clock by whole game ticks, wrapping at Year.</summary>
    public void Step(int ticks = 1) => Time = (uint)((ulong)(Time + ticks * (long)DaySpeed) % Year);

    /// <summary>Sets the hour of the current day.</summary>
    public void SetTimeOfDay(float hours) => Time = Time - Time % Day + (uint)(hours % 24 * (int)Hour);

    /// <summary>The fraction of a day added to the shown time of day.</summary>
    public float ShownOffset { get; private set; }

    /// <summary>TimeOfDay plus ShownOffset, wrapped back into 0..1.</summary>
    public float ShownTimeOfDay
    {
        get
        {
            float v = TimeOfDay + ShownOffset;
            // This wraps into [0, 1): 0.9 + 0.3 gives 0.2, and 0.2 - 0.3 gives 0.9.
            return v - MathF.Floor(v);
        }
    }

    /// <summary>Slides the shown time toward timeOfDay over the given ticks.</summary>
    public void ShowTimeOfDay(float timeOfDay, float ticks)
    {
        // The goal is relative to the current real time. As the clock runs on, the shown time
        // keeps moving with it, offset by a fixed amount.
        _offsetGoal = timeOfDay - TimeOfDay;
        _offsetRate = (_offsetGoal - ShownOffset) / ticks;
    }

    /// <summary>Slides the shown time back to the real time of day over the given ticks.</summary>
    public void ReleaseShownTime(float ticks)
    {
        _offsetGoal = 0;
        _offsetRate = -ShownOffset / ticks;
    }

    /// <summary>Moves the shown offset toward its goal by whole ticks, stopping at the goal.</summary>
    public void StepShownOffset(int ticks = 1)
    {
        if (_offsetRate == 0) return;
        ShownOffset += _offsetRate * ticks;
        // The rate's sign picks the comparison, so an overshoot in either direction lands exactly
        // on the goal.
        if (_offsetRate > 0 ? ShownOffset >= _offsetGoal : ShownOffset <= _offsetGoal)
        {
            ShownOffset = _offsetGoal;
            _offsetRate = 0;
        }
    }

    /// <summary>Puts the shown time back on the real time at once.</summary>
    public void ClearShownOffset() => ShownOffset = _offsetGoal = _offsetRate = 0;

    /// <summary>The sun's angle in degrees for a time of day, -90 at midnight.</summary>
    public static float SunHeight(float timeOfDay) => timeOfDay * 360 - 90;

    /// <summary>The moon's angle in degrees for a time of day, folded down to at most 360.</summary>
    public static float MoonHeight(float timeOfDay)
    {
        // The moon turns at twice the sun's rate. For example, 0.5 gives 540, folded to 180, and
        // 0.75 gives 720, folded to 360.
        float height = (timeOfDay * 360 + 90) * 2;
        while (height > 360) height -= 360;
        return height;
    }

    /// <summary>The moon's phase, 0-3, from the week of the season and the day of the week, the
    /// afternoon deciding two days in between; Normal is false in the last two weeks of every
    /// four.</summary>
    public static (int Phase, bool Normal) MoonPhase(uint time)
    {
        int monthNumber = (int)(time % Season / Week);
        int dayOfWeek = (int)(time % Week / Day);
        bool lit = time % Day / Hour >= 12;
        // The week's position in a four-week cycle plus the day gives 0-27. For example, week 2,
        // day 1 gives 15, which is phase 0.
        int phaseWeek = dayOfWeek + (monthNumber & 3) * 7;
        int phase;
        if (phaseWeek < 3) phase = 3;
        else if (phaseWeek is >= 14 and <= 16) phase = 0;
        else if (phaseWeek is <= 7 or >= 23) phase = 2;
        else if (phaseWeek == 8) phase = lit ? 1 : 2;
        else if (phaseWeek == 22) phase = lit ? 2 : 1;
        else phase = 1;
        // Normal is true only in weeks 0, 1, 4 and 5 of a season.
        return (phase, (monthNumber & 3) >> 1 == 0);
    }
}

/// <summary>
/// Draws the precipitation for Weather: one emitter is made when a fall starts, steered and kept
/// each frame, and faded out or removed when it ends.
/// </summary>
public interface IPrecipitationEmitters
{
    /// <summary>Creates the emitter for the falling precipitation; false when none was made.</summary>
    bool Make(Precipitation falling);

    /// <summary>Updates the running emitter's intensity and wind.</summary>
    void Steer(Precipitation falling, float intensity, System.Numerics.Vector3 wind);

    /// <summary>Keeps the running emitter alive this frame.</summary>
    void Keep();

    /// <summary>Lets the running emitter fade out.</summary>
    void Forget();

    /// <summary>Removes the running emitter at once.</summary>
    void Free();

    /// <summary>Fills the air when an emitter starts on a fall that is already under way.</summary>
    void FillAir() { }
}

/// <summary>
/// The world's weather: a roll at each new part of day picks clear skies, fog or precipitation
/// from the season and the terrain, the wind drifts, and Draw fades the falling precipitation and
/// the fog in and out while driving the emitters. SkyFrame rolls lightning and thunder.
/// </summary>
public sealed class Weather
{
    public static readonly System.Numerics.Vector3 NewGameWind
        = System.Numerics.Vector3.Normalize(new(1, -0.1f, 1)) * 0.023148147f;

    private readonly DRADALIA.Plugins.Records.WeatherRecord _rules;
    private int _skyFrame;
    private bool? _skyDrawn;
    private readonly FrameGate _frame = new(2);

    public Weather(DRADALIA.Plugins.Records.WeatherRecord rules) => _rules = rules;

    public System.Numerics.Vector3 Wind { get; set; } = NewGameWind;

    /// <summary>The rules the weather is rolled and faded by.</summary>
    public DRADALIA.Plugins.Records.WeatherRecord Rules => _rules;

    public WeatherKind Kind { get; set; }
    public Precipitation Precipitation { get; set; }
    public float Intensity { get; set; }
    public float Fog { get; set; }
    public float Storm { get; set; }

    /// <summary>The part of day the weather was last framed at; a change rolls the weather.</summary>
    public PartOfDay? PartOfDay { get; set; }

    /// <summary>The terrain last set, null before a new game.</summary>
    public int? Terrain { get; set; }

    /// <summary>The precipitation the sky should show this frame.</summary>
    public Precipitation Wanted { get; private set; }

    /// <summary>The precipitation now falling; it follows Precipitation once FallIntensity has
    /// faded to zero.</summary>
    public Precipitation Falling { get; set; }
    public float FallIntensity { get; set; }
    public float FogTime { get; set; }
    public bool Emitting { get; private set; }
    public bool SkyOverridden { get; private set; }
    public bool RainLoop { get; private set; }
    public int RainLoopStarts { get; private set; }

    /// <summary>The rain loop's level, 0-255, from the fall's intensity.</summary>
    public byte RainLoopLevel => (byte)System.Math.Min((int)(FallIntensity * 1.5 * 255d), 255);

    /// <summary>
    /// Raised with true when a precipitation starts drawing in the sky, and with false once none
    /// is wanted any more.
    /// </summary>
    public event System.Action<bool>? SkyChange;

    /// <summary>Whether a precipitation is wanted or still falling.</summary>
    public bool HoldsSky => Wanted != Precipitation.None || Falling != Precipitation.None;
    public bool WantsRainSky => Wanted != Precipitation.None;

    /// <summary>
    /// Lightning this frame, and the thunder sound, 0-2, to play with it.
    /// </summary>
    public bool Flash { get; private set; }
    public int? Thunder { get; private set; }

    /// <summary>A new game: the part of day is taken as morning, so the weather rolls unless the
    /// clock is in the morning too, and the wind drifts.</summary>
    public void NewGame(GameClock clock, DRADALIA.Plugins.Records.TerrainRecord terrain0,
        DRADALIA.Core.Rng.IRandom world, DRADALIA.Core.Rng.IRandom cosmetic)
    {
        // Starting from Morning means any other part of day on the clock rolls the weather at
        // once.
        PartOfDay = Calendar.PartOfDay.Morning;
        // Terrain 0 arms SetTerrain, so a move to any other terrain rolls again.
        Terrain = 0;
        Frame(clock.Date.PartOfDay, clock.Date.Season, terrain0, world, cosmetic, wind: true);
    }

    /// <summary>Rolls the weather: a first roll at most KeepAtMost keeps it; otherwise it clears,
    /// and the season's and terrain's chance may bring precipitation or fog.</summary>
    public void Roll(int season, DRADALIA.Plugins.Records.TerrainRecord terrain, DRADALIA.Core.Rng.IRandom random)
    {
        // A kept roll returns before anything is reset, so Storm and Fog carry over unchanged too.
        if (random.RollD(1, 100) <= _rules.KeepAtMost) return;
        Kind = WeatherKind.Clear;
        Precipitation = Precipitation.None;
        Intensity = Fog = 0;
        // A season outside Seasons adds no chance.
        int seasonal = season is >= 0 && season < _rules.Seasons.Count ? _rules.Seasons[season] : 0;
        short chance = (short)(seasonal + (terrain?.Precipitation ?? 0));
        if (random.RollD(1, 100) <= chance)
        {
            DRADALIA.Plugins.Records.WeatherRange fogRange;
            // This test is a strict <, unlike the <= of the other rolls.
            if (random.RollD(1, 100) < _rules.FallBelow)
            {
                Kind = WeatherKind.Precipitation;
                Precipitation = terrain?.Snow == true ? Precipitation.Snow : Precipitation.Rain;
                float level = terrain?.PrecipitationScale ?? 0f;
                // The draw is clamped at zero, so a spread reaching below zero gives no fall
                // rather than a negative one.
                Intensity = MathF.Max(random.Between(level - _rules.IntensitySpread, level + _rules.IntensitySpread), 0);
                fogRange = _rules.FallFog;
            }
            else
            {
                Kind = WeatherKind.Fog;
                fogRange = _rules.Fog;
            }
            Fog = random.Between(fogRange.Min, fogRange.Max);
        }
        // Storm is reached on every roll that isn't kept; it is nonzero only for rain, and only
        // then does it take a draw from random.
        Storm = Precipitation == Precipitation.Rain ? random.Float(1) * Intensity : 0;
    }

    /// <summary>
    /// One weather frame: rolls when the part of day has changed since the last one, and drifts
    /// the wind when asked.
    /// </summary>
    public void Frame(PartOfDay partOfDay, int season,
        DRADALIA.Plugins.Records.TerrainRecord terrain, DRADALIA.Core.Rng.IRandom world, DRADALIA.Core.Rng.IRandom cosmetic, bool wind = true)
    {
        // A null PartOfDay means no frame has run yet; the first frame only records the part of
        // day and doesn't roll.
        if (PartOfDay is { } was && was != partOfDay)
        {
            PartOfDay = partOfDay;
            Roll(season, terrain, world);
        }
        PartOfDay = partOfDay;
        if (wind) DriftWind(cosmetic);
    }

    /// <summary>One weather tick: a frame whose wind drifts only when the frame gate opens.</summary>
    public void Tick(PartOfDay partOfDay, int season, DRADALIA.Plugins.Records.TerrainRecord terrain,
        DRADALIA.Core.Rng.IRandom world, DRADALIA.Core.Rng.IRandom cosmetic)
        => Frame(partOfDay, season, terrain, world, cosmetic, wind: _frame.Tick());

    /// <summary>
    /// Sets the terrain. A change moves the stored part of day on, so the next frame rolls the
    /// weather under the new terrain. Returns whether the terrain changed.
    /// </summary>
    public bool SetTerrain(int terrain)
    {
        bool armed = Terrain is { } current && current != terrain;
        // Adding one to the stored part of day makes it differ from the clock's, so the next Frame
        // sees a change and rolls under the new terrain. The % 5 keeps the value within the five
        // parts CalendarDate yields. Nothing is armed before a new game, while Terrain is null.
        if (armed && PartOfDay is { } part) PartOfDay = (PartOfDay)(((int)part + 1) % 5);
        Terrain = terrain;
        return armed;
    }

    /// <summary>
    /// Turns the wind's direction and changes its speed, each with the chance WindChance, the
    /// speed kept between 0 and WindMaxSpeed.
    /// </summary>
    public void DriftWind(DRADALIA.Core.Rng.IRandom random)
    {
        float speed = Wind.Length();
        // A zero wind keeps its zero vector as the direction, which avoids dividing by zero.
        var direction = speed > 0 ? Wind / speed : Wind;
        if (random.Float(1) <= _rules.WindChance)
        {
            direction += new System.Numerics.Vector3(
                random.Between(-_rules.WindTurn, _rules.WindTurn),
                random.Between(_rules.WindRise.Min, _rules.WindRise.Max),
                random.Between(-_rules.WindTurn, _rules.WindTurn));
            direction = SafeNormalize.Of(direction, default);
        }
        if (random.Float(1) <= _rules.WindChance)
        {
            float gusted = speed + random.Between(-_rules.WindGust, _rules.WindGust);
            // The gusted speed is clamped to the range 0 to WindMaxSpeed.
            speed = gusted > _rules.WindMaxSpeed ? _rules.WindMaxSpeed : gusted < 0 ? 0 : gusted;
        }
        Wind = direction * speed;
    }

    /// <summary>Wants the current precipitation in the sky again.</summary>
    public void ResumeDrawing() => Wanted = Precipitation;

    /// <summary>
    /// One drawn frame: fades the falling precipitation toward its intensity, or out when another
    /// one is wanted and swaps it once faded, drives the emitters, and eases FogTime toward the
    /// fog. <c>ticks</c> scales the fade rates; a frame without the sky drops the emitter.
    /// </summary>
    public void Draw(bool skyDrawn, int ticks = 1, IPrecipitationEmitters? emitters = null, bool fogLifted = false)
    {
        float fog = fogLifted ? 0 : Fog;
        // When the sky starts or stops being drawn, including the very first call, FogTime jumps
        // straight to the target instead of easing.
        if (_skyDrawn != skyDrawn) FogTime = fog;
        _skyDrawn = skyDrawn;
        Wanted = Precipitation;
        if (Falling != Wanted) Forget(emitters);
        // The swap to the new precipitation waits until the old fall has faded to zero, so one
        // fall never cuts straight into another.
        if (FallIntensity <= 0)
        {
            Falling = Precipitation;
            RainLoop = false;
        }
        if (Wanted == Precipitation.None && SkyOverridden)
        {
            SkyOverridden = false;
            SkyChange?.Invoke(false);
        }
        bool premade = false;
        if (Falling == Wanted && Falling != Precipitation.None && !Emitting && skyDrawn)
        {
            SkyOverridden = true;
            SkyChange?.Invoke(true);
            // With no emitters given, the emitter counts as made, so the steering and keeping
            // logic still runs.
            bool madeOrNoScript = emitters?.Make(Falling) ?? true;
            premade = madeOrNoScript;
            Emitting = madeOrNoScript;
        }
        if (Emitting)
        {
            emitters?.Steer(Falling, FallIntensity, Wind);
            // FillAir runs only on the frame the emitter is made, and only when the fall already
            // has intensity, so a fall that is under way doesn't start from an empty sky.
            if (premade && FallIntensity > 0) emitters?.FillAir();
        }
        if (Falling == Precipitation)
        {
            if (Falling != Precipitation.None)
            {
                if (Emitting) emitters?.Keep();
                // The fall rises by FallRate per tick while below Intensity; once at or above it,
                // it snaps to Intensity, so a lowered Intensity drops at once. For example, 0.30
                // with FallRate 0.01 and 2 ticks becomes 0.32.
                FallIntensity = FallIntensity < Intensity ? FallIntensity + ticks * _rules.FallRate : Intensity;
                if (FallIntensity > 1) FallIntensity = 1;
            }
        }
        else
        {
            FallIntensity -= ticks * _rules.FallRate;
            if (FallIntensity < 0) FallIntensity = 0;
        }
        if (skyDrawn && !RainLoop && Falling == Precipitation.Rain)
        {
            RainLoop = true;
            RainLoopStarts++;
        }
        // The fog snaps to its target within 0.01; otherwise it moves FogRate per tick toward it.
        FogTime = System.MathF.Abs(FogTime - fog) < 0.01f ? fog : FogTime < fog ? FogTime + ticks * _rules.FogRate : FogTime - ticks * _rules.FogRate;
        if (!skyDrawn)
        {
            if (Emitting) emitters?.Free();
            Emitting = false;
            RainLoop = false;
            FogTime = 0;
        }
    }

    /// <summary>Lets a running emitter fade out.</summary>
    public void Forget(IPrecipitationEmitters? emitters = null)
    {
        if (Emitting) emitters?.Forget();
        Emitting = false;
    }

    /// <summary>
    /// Rolls lightning for a drawn sky: once every LightningEvery frames, with a chance from Storm
    /// and LightningShare; a flash comes with one of three thunder sounds.
    /// </summary>
    public void SkyFrame(bool skyDrawn, DRADALIA.Core.Rng.IRandom cosmetic)
    {
        Flash = false;
        Thunder = null;
        if (!skyDrawn) return;
        // Max with 1 guards against a zero or negative LightningEvery. A flash can come only when
        // the counter returns to 0.
        _skyFrame = (_skyFrame + 1) % System.Math.Max(_rules.LightningEvery, 1);
        // With no storm, no draw is taken, and a roll of 0 against a share of 0 never flashes.
        float roll = Storm > 0 ? cosmetic.Float(1) : 0;
        if (roll < Storm * _rules.LightningShare && _skyFrame == 0)
        {
            Flash = true;
            Thunder = cosmetic.Range(0, 3);
        }
    }

    /// <summary>
    /// Forces a weather state at once, the fall and the fog already at their levels.
    /// </summary>
    public void Force(WeatherKind kind,
        Precipitation precipitation = Precipitation.Rain, float intensity = 0.5f, float fog = 0.2f)
    {
        Kind = kind;
        Precipitation = kind == WeatherKind.Precipitation ? precipitation : Precipitation.None;
        Intensity = kind == WeatherKind.Precipitation ? intensity : 0;
        Fog = kind == default ? 0 : fog;
        // A forced rain sets Storm to the full intensity rather than a random share of it.
        Storm = Precipitation == Precipitation.Rain ? Intensity : 0;
        // Setting Wanted and Falling here means the next Draw neither fades nor swaps.
        Wanted = Falling = Precipitation;
        FallIntensity = Intensity;
        FogTime = Fog;
    }
}
