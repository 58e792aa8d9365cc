using DRADALIA.Core.Calendar;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

// The weather's sounds, told apart from the mix. The rain is a sound that stays on
// until the weather asks for another, and the thunder a set of one-shots the weather
// draws from.
/// <summary>
///     The weather's sounds, told apart from the mix so the pause menu's theatre can play them too.
/// </summary>
public sealed class WeatherSounds(GameAudio audio, SoundsRecord? sounds)
{
    /// <summary>
    ///     The byte volume a level puts on the rain: the level itself, scaled by the sound volume
    ///     the player set.
    /// </summary>
    public static byte RainVolume(byte level, float soundVolume) => (byte)(level * soundVolume);

    /// <summary>The ticks each thunder sound plays for, by which one it is — the last standing for any beyond.</summary>
    public static readonly int[] ThunderTicks = [240, 360, 420, 360];

    public const byte Centre = 128; // Centred pan, no extra volume — the weather's own Draws

    SoundHandle _rain;
    /// <summary>
    /// The weather's start count as last seen here. A new value marks a new shower, even if
    /// RainLoop never went off in between.
    /// </summary>
    int _starts;

    /// <summary>Whether the weather's rain is playing now.</summary>
    public bool RainPlaying => audio.IsPlaying(_rain);

    /// <summary>Follow the weather's rain loop — start a new one when a shower begins, stop the old when it ends, and hold the level at the volume set.</summary>
    public void Step(Weather weather)
    {
        // Stopping leaves _starts alone, so the next shower is noticed only by a change in the
        // weather's count.
        if (!weather.RainLoop)
        {
            StopRain();
            return;
        }

        if (weather.RainLoopStarts != _starts)
        {
            StopRain();
            _starts = weather.RainLoopStarts;
            if (sounds is not null)
                // Looped, so the rain stays until the weather stops it
                _rain = audio.Start(sounds.Rain, 0, Centre, loop: true, durationMs: -1);
        }

        // The volume is set again every step, so a change in the level or the player's sound
        // volume takes effect without restarting the loop.
        audio.Set(_rain, RainVolume(weather.RainLoopLevel, audio.SoundVolume), Centre);
    }

    /// <summary>Play one of the thunder sounds the weather keeps, on its own voice so it can overlap the rain and any speech.</summary>
    public void Thunder(int which)
    {
        // A which outside the weather's thunder list is ignored. Past the table's end the last
        // entry is used: which 5 lasts 360 ticks.
        if (sounds is not null && which >= 0 && which < sounds.Thunder.Count)
            audio.Play(new OneShot(sounds.Thunder[which], Lifetime: ThunderTicks[Math.Min(which, ThunderTicks.Length - 1)]));
    }

    /// <summary>Stop the rain — a crossing out of the trek, or a new save's start before it comes back.</summary>
    public void StopRain()
    {
        audio.Stop(_rain);
        // Back to the default handle, the same state as before any rain started.
        _rain = default;
    }

    /// <summary>Take the rain's byte volume to nothing while the weather keeps drawing it — an event's dim.</summary>
    public void Hush() => audio.Set(_rain, 0, Centre);
}
