using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

public sealed record Instrument(short[] Samples, SampleLoop Loop);

/// <summary>
/// A sequence: an event stream over a set of instrument tracks, with the position that the music
/// loops back to.
/// </summary>
public sealed record Sequence(
    int Tracks,
    IReadOnlyList<Instrument> Instruments,
    byte[] Stream,
    int LoopPosition = 0)
{
    /// <summary>
    /// Builds a <see cref="Sequence"/> from its <see cref="SequenceRecord"/> and its <c>.dcm</c> asset.
    /// Each instrument's sample comes out of <paramref name="samples"/> by id, and on a miss it is
    /// decoded and cached there.
    /// </summary>
    public static Sequence Load(PluginSet plugins, RecordId id, Dictionary<RecordId, short[]>? samples = null)
    {
        var record = plugins.Get<SequenceRecord>(id);
        // A missing .dcm throws here, before any sample is decoded or added to the cache.
        var path = plugins.FindAsset(id, "dcm") ?? throw new FileNotFoundException($"{id} has no .dcm asset.");
        // With no dictionary passed, the cache lasts only this call; sharing one lets several
        // sequences decode each sample once.
        samples ??= [];
        // Instruments keep the record's order; a sample lacking a .wav throws, leaving earlier
        // decodes cached.
        var instruments = record.Instruments
            .Select(i => new Instrument(
                samples.TryGetValue(i.Sample, out var cached) ? cached : samples[i.Sample] = Wav.Decode(File.ReadAllBytes(
                    plugins.FindAsset(i.Sample, "wav") ?? throw new FileNotFoundException($"{i.Sample} has no .wav asset."))),
                i.Loop))
            .ToList();
        return new Sequence(record.Tracks, instruments, File.ReadAllBytes(path), record.LoopPosition);
    }
}
