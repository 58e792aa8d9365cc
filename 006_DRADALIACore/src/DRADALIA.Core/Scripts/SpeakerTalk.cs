namespace DRADALIA.Core.Scripts;

/// <summary>
/// Whether the speaker of the line a press moves on to should be asked to talk: not when the
/// script gave them an animation of its own on the way.
/// </summary>
public sealed class SpeakerTalk
{
    private bool _animated;

    /// <summary>An animation cue was taken during the press.</summary>
    public void Animated() => _animated = true;

    /// <summary>Runs <paramref name="advance"/>; true when no animation was cued while it ran.</summary>
    public bool Press(Action advance)
    {
        _animated = false;
        advance();
        return !_animated;
    }
}
