/*
 * Points at a sample by RecordId, and its Loop stays null unless a SampleLoop is supplied.
 */
namespace DRADALIA.Plugins.Records;

public sealed record SequenceInstrument (RecordId Sample, SampleLoop? Loop = null);
