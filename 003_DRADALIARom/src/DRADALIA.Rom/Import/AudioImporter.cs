/*
 * Writes the audio records and assets: a sounds record, one record and one "dcm" stream asset for
 * each sequence listing, and one "wav" asset for each sample listing. Sequences are parsed once
 * into a list and reused three times: for records, for stream assets, and for working out sample
 * rates. The rates must be computed before samples are encoded, because each sample's rate comes
 * from the notes that sequences play with it.
 */
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Audio;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Engine;
namespace DRADALIA.Rom.Import;


internal static class AudioImporter
{
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Audio");
        var archive = ctx.Archive;
        // BuildSounds takes its indices from the audio and body-sound tables, plus fixed indices,
        // and turns each one into a sequence reference.
        ctx.WriteRecords("sounds.json", new[] { BuildSounds(ctx.Audio, ctx.BodySounds) });

        // ToList keeps the parsed sequences, so each archive entry is read and parsed only once.
        var sequences = archive.Listings.Where(l => l.Type == BorgType.Sequence)
            .Select(l => (l.Index, Seq: Borg12Sequence.Parse(archive.Read(l.Index)))).ToList();
        ctx.WriteRecords("sequences.json", sequences.Select(s =>
        {
            var id = RecordId.Hex("sequence", s.Index);
            // An instrument gets a loop only when both LoopStart and LoopEnd are present; if
            // either is missing, the loop is null.
            return new SequenceRecord(id, s.Seq.Tracks,
                [.. s.Seq.Instruments.Select(i => new SequenceInstrument(RecordId.Hex("sample", i.Sample), i.LoopStart is { } a && i.LoopEnd is { } b ? new SampleLoop(a, b) : null))],
                s.Seq.LoopPosition);
        }).ToList());
        // The asset id is built the same way as the record id above, so each stream lines up with
        // its sequence record.
        foreach (var (index, sequence) in sequences) ctx.WriteAsset(RecordId.Hex("sequence", index), "dcm", sequence.Stream);

        // A sample's rate is whatever a sequence plays it at — the most common across all of them.
        var rates = sequences.SelectMany(s => s.Seq.Notes().Where(n => n.Note > 0)
            .Select(n => (Sample: s.Seq.Instruments[n.Instrument].Sample, n.Note)))
            .GroupBy(n => n.Sample).ToDictionary(g => g.Key, g => g.CountBy(n => n.Note).OrderByDescending(c => c.Value).ThenBy(c => c.Key).First().Key);
        // Samples that no sequence plays fall back to 22050. Ties between notes go to the lowest
        // note: a sample played three times at note 60 and three times at note 62 gets 60. Notes
        // of 0 are not counted.
        foreach (var listing in archive.Listings.Where(l => l.Type == BorgType.Sample))
            ctx.WriteAsset(RecordId.Hex("sample", listing.Index), "wav",
                Wav.Encode(Borg11Sample.Parse(archive.Read(listing.Index)).Samples, rates.GetValueOrDefault(listing.Index, 22050)));
    }

    /// <summary>sounds.json [ROM]</summary>
    internal static SoundsRecord BuildSounds(AudioTables tables, BodySoundTables bodies) => new(RecordId.Decimal("sounds", 0),
        new MenuSounds(Ref(1851), Ref(1853), Ref(1856), Ref(1857),
            Ref(1869), Ref(1870), Ref(1849), Ref(1512), Ref(1816), Ref(1825)),
        [.. tables.Script.Select(Ref)],
        Ref(1511), Ref(1837), Ref(1838), [.. tables.Containers.Select(Ref)],
        [.. tables.Explosions.Select(Ref)], Ref(1819), [.. AudioFacts.Thunder.Select(Ref)], Ref(1586), Ref(1497),
        BodySoundImporter.Kinds(bodies));

    /// <summary>
    /// Every sound reference is a hex sequence id, so it points at a record written to
    /// sequences.json.
    /// </summary>
    internal static RecordId Ref(int index) => RecordId.Hex("sequence", index);
}
