/*
 * Groups a track count with a read-only instrument list, and LoopPosition defaults to 0 when
 * omitted.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

public sealed record SequenceRecord(RecordId Id, int Tracks, IReadOnlyList<SequenceInstrument> Instruments, int LoopPosition = 0);
