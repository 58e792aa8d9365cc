/*
 * Pairs a RecordId with an emitter list; equality compares the list by reference.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records {
    public sealed record EmittersRecord(RecordId Id, IReadOnlyList<ParticleEmitter> Emitters);
}
