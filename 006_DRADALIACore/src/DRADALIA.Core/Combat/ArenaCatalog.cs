using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

public sealed record Arena(int Number, MapSetRecord Set, ChunkEntry Chunk, MapRecord Map)
{
    /// <summary>The number of arenas.</summary>
    public const int Count = 28;

    public static readonly RecordId MapSet = RecordId.Decimal("mapset", 16);

    public Vector3 Origin => Set.Origin(Chunk.Row, Chunk.Column);
    public ChunkRef Place => new(Set.Id, Chunk.Row, Chunk.Column);

    public ReferencePointObject? Point(string name)
        => Map.Objects.OfType<ReferencePointObject>().FirstOrDefault(p => p.Name == name);

    /// <summary>
    /// Resolves arena <paramref name="number"/> in the arena map set. Returns <c>null</c> if the
    /// plugin set carries no such map set, chunk or map.
    /// </summary>
    public static Arena? For(PluginSet plugins, int number)
    {
        var set = plugins.TryGet<MapSetRecord>(MapSet);
        if (set is null || number < 0 || number >= set.Chunks.Count) return null;

        MapRecord? map = plugins.TryGet<MapRecord>(set.Chunks[number].Map);
        return map is null ? null : new Arena(number, set, set.Chunks[number], map);
    }
}
