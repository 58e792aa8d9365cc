/*
 * Immutable record carrying an id, a chunk, a 2D position with a separate height, a leader id and
 * an unsigned gold amount.
 */
using System.Numerics;

namespace DRADALIA.Plugins.Records;

public sealed record NewGameRecord(RecordId Id, ChunkRef Chunk, Vector2 Position, float Height, RecordId Leader, uint Gold);
