/*
 * Describes a world level as a grid of chunks scaled by CellSize. Origin maps a row to X and a
 * column to Z, so row 2, column 3 with CellSize 4 gives (8, 0, 12).
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>One level of the world.</summary>
public sealed record MapSetRecord(
    RecordId Id,
    string Label,
    float CellSize,
    [property: KeyedList(nameof(ChunkEntry.Row), nameof(ChunkEntry.Column))]
    IReadOnlyList<ChunkEntry> Chunks,
    IReadOnlyList<RecordId>? Music = null,
    [property: KeyedList(nameof(SpawnPoint.Portal))]
    IReadOnlyList<SpawnPoint>? Spawns = null)
{
    /// <summary>The place in the world where this square of chunks begins.</summary>
    public Vector3 Origin(int row, int column) => new Vector3(row, 0f, column) * CellSize;

    /// <summary>
    /// Scans Chunks in order and returns the first entry matching both row and column, or null when
    /// none matches.
    /// </summary>
    public ChunkEntry? Chunk(int row, int column)
        => Chunks.FirstOrDefault(c => c.Row == row && c.Column == column);
}
