using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

/// <summary>One body's footstep memory, on its slot.</summary>
public sealed class BodyAudio
{
    /// <summary>The last footstep surface over 2.</summary>
    public int Surface { get; internal set; }
    /// <summary>The request taken on the animation's first frame.</summary>
    public int Request { get; internal set; }
    /// <summary>A queued spell's cast sound, held until the cast request.</summary>
    public RecordId? Cast { get; set; }
    /// <summary>The weapon's sounds, used by keys that have none of their own.</summary>
    public IReadOnlyList<RecordId>? Weapon { get; set; }
    internal int Slot;
    internal readonly SoundHandle[] Slots = new SoundHandle[2];
}
