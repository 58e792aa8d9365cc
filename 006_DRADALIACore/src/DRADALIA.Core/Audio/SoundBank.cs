using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

// The sequences one game draws from, by record, loaded once and shared
// between handles — a replay reads its songs and effects in memory and
// never asks the disk again.
/// <summary>
///     The sequences one game draws from, by record, loaded once and shared between handles.
/// </summary>
public sealed class SoundBank(PluginSet plugins)
{
    readonly Dictionary<RecordId, Sequence> _sequences = new();
    readonly Dictionary<RecordId, short[]> _samples = new();

    /// <summary>
    ///     Something the plugins should have had but didn't — a record no plugin holds, a song that
    ///     won't read — reported once, when the sound is first asked for.
    /// </summary>
    public event Action<RecordId, string>? Missing;

    /// <summary>
    ///     Put a sequence under a record, overriding what the plugins say — so a host with a named bank
    ///     of its own (an AMF the plugins don't describe) can still serve them, and a test can put one
    ///     in without writing an AMFF into a file.
    /// </summary>
    public void Add(RecordId id, Sequence sequence) => _sequences[id] = sequence;

    /// <summary>The sequence a record names, read from the plugins the first time it's asked for, and remembered either way.</summary>
    public Sequence? Get(RecordId id)
    {
        // Entries are cached even when null, so a missing or unreadable sequence raises Missing
        // only once and is never looked up again.
        if (_sequences.TryGetValue(id, out var sequence)) return sequence;

        try
        {
            // The record check tells "no plugin has it" apart from a load failure; every load
            // shares _samples.
            sequence = plugins.TryGet<SequenceRecord>(id) is null ? null : Sequence.Load(plugins, id, _samples);
            if (sequence is null) Missing?.Invoke(id, "no plugin has it");
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            // Only read and format errors are caught. Any other exception escapes before anything
            // is stored, so the next Get tries again.
            Missing?.Invoke(id, e.Message);
        }

        // Remembered either way — a sequence that isn't there stays not there.
        return _sequences[id] = sequence;
    }
}
