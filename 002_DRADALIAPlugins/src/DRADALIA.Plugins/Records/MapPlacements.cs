using System.Runtime.CompilerServices;

namespace DRADALIA.Plugins.Records;

/// <summary>A chunk of a map set that places a map.</summary>
public sealed record MapPlace(MapSetRecord Set, ChunkEntry Chunk);

/// <summary>Where the map sets of a plugin set place each map.</summary>
public sealed class MapPlacements
{
    /// <summary>
    /// One index per plugin set, held weakly. The table does not keep the set alive, and the entry
    /// goes away with the set.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginSet, MapPlacements> Cache = new();
    private readonly Dictionary<RecordId, MapPlace> _first = new();

    private MapPlacements(PluginSet plugins)
    {
        // TryAdd keeps the first chunk that places a map, in map set order. Later chunks naming
        // the same map are ignored.
        foreach (var set in plugins.All<MapSetRecord>("mapset"))
            foreach (var chunk in set.Chunks)
                _first.TryAdd(chunk.Map, new MapPlace(set, chunk));
    }

    public static MapPlacements For(PluginSet plugins) => Cache.GetValue(plugins, p => new MapPlacements(p));

    /// <summary>The first chunk, in map set order, that places the map; null when none does.</summary>
    public MapPlace? First(RecordId map) => _first.GetValueOrDefault(map);
}
