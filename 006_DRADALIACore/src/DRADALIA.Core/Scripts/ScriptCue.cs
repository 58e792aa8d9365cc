using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scripts;

/// <summary>
/// One event a cut scene performs on the tick it comes due.
/// Each cue holds only what its command carries and resolves nothing:
/// the actor and item are record ids and reference points are indices, bound onto the
/// live world when the cues are replayed. <c>null</c> is a command's wildcard form.
/// </summary>
public abstract record ScriptCue
{
    /// <summary>
    /// Only derived cues build the base. It holds no state, so two cues are equal only when they
    /// are the same cue type with equal fields.
    /// </summary>
    protected ScriptCue()
    {
    }
}

/// <summary>A <see cref="DialogueCommand.Camera"/> cue.</summary>
public sealed record CameraCue(
    DialogueCommand Command,
    int? RefPoint,
    RecordId? Actor,
    RecordId? Speaker,
    int Ticks) : ScriptCue;

/// <summary>A <see cref="DialogueCommand.Face"/> cue: turns the actor to face the
/// reference point.</summary>
public sealed record FaceCue(RecordId? Actor, int RefPoint) : ScriptCue;

/// <summary>A <see cref="DialogueCommand.Spawn"/> cue: makes the actor appear at the
/// reference point.</summary>
public sealed record SpawnCue(RecordId? Actor, int RefPoint) : ScriptCue;

/// <summary>A <see cref="DialogueCommand.Move"/> cue: moves the actor to the reference
/// point, running when <see cref="Run"/> is set.</summary>
public sealed record MoveCue(RecordId? Actor, int RefPoint, bool Run) : ScriptCue;

/// <summary>
/// A <see cref="DialogueCommand.Animate"/> cue: plays an animation request on the actor.
/// </summary>
public sealed record AnimateCue(RecordId? Actor, int Request) : ScriptCue;

/// <summary>
/// A <see cref="DialogueCommand.Hold"/> cue: holds an item in the actor's hand.
/// </summary>
public sealed record HoldCue(RecordId? Actor, RecordId? Item) : ScriptCue;
