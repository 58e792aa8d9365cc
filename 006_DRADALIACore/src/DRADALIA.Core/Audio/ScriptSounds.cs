using DRADALIA.Core.Scripts;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

/// <summary>
/// The one-shot a script's <see cref="SoundCue"/> plays. It is either a sound from the table or one
/// of the three fixed sounds.
/// </summary>
public static class ScriptSounds
{
    /// <summary>
    /// A table index outside the script list yields null instead of throwing, as does any unlisted
    /// sound kind; every one-shot uses the long tick length.
    /// </summary>
    public static OneShot? For(SoundsRecord sounds, SoundCue cue) => cue.Sound switch
    {
        ScriptSound.Table when cue.Index >= 0 && cue.Index < sounds.Script.Count
            => new OneShot(sounds.Script[cue.Index], OneShot.LongTicks),
        ScriptSound.GoldGained => new OneShot(sounds.GoldGained, OneShot.LongTicks),
        ScriptSound.GoldPaid => new OneShot(sounds.GoldPaid, OneShot.LongTicks),
        ScriptSound.Experience => new OneShot(sounds.Experience, OneShot.LongTicks),
        _ => null
    };
}
