using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Chunks;

/// <summary>Which chunk of which <see cref="MapSetRecord"/> is meant.</summary>
/// <remarks>
/// The key is the set and its chunk's row and column.
/// </remarks>
public readonly record struct ChunkKey(RecordId MapSet, int Row, int Column)
{
    public override string ToString() => $"{MapSet} {Row},{Column}";

    public static ChunkKey Of(MapSetRecord set, ChunkEntry chunk)
        => new(set.Id, chunk.Row, chunk.Column);
}
