using DRADALIA.Core.MapObjects;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Chunks;

/// Keeps the ring of blueprint-only scenery chunks exactly two steps out from
/// the inner streamer's centre chunk loaded while the overworld map set is
/// staged.
public sealed class SceneryRing
{
    public static readonly RecordId Overworld = RecordId.Decimal("mapset", 0);

    public const int Reach = 2;

    private readonly GameState game;
    private readonly ChunkStreamer inner;

    private readonly Dictionary<ChunkKey, (ChunkEntry Chunk, LoadedMap Map)> _maps = [];

    // the map set, centre and centre map the ring was last built around
    private (RecordId Id, ChunkKey Key, LoadedMap Map)? _around;

    public SceneryRing(GameState game, ChunkStreamer inner)
    {
        this.game = game;
        this.inner = inner;
    }

    /// The whole off-switch: a ring that is not enabled loads nothing and never
    /// looks at the map set at all.
    public bool Enabled { get; set; }

    /// True only while the manager is live: on, the overworld staged, and the
    /// inner streamer actually holding a chunk.
    public bool Active => Enabled && inner.MapSet.Id == Overworld && inner.All.Any();

    public ChunkStreamer Inner => inner;

    /// Every loaded chunk, paired with the map built from it.
    public IEnumerable<(ChunkEntry Chunk, LoadedMap Map)> All => _maps.Values;

    /// The map of the loaded chunk at a key.
    public LoadedMap? Map(ChunkKey key) => _maps.TryGetValue(key, out var held) ? held.Map : null;

    /// Called like a streamer update: true when any chunk was loaded, unloaded
    /// or rebuilt.
    public bool Update()
    {
        if (!Active)
        {
            // Forgetting the centre forces a full ring rebuild once the ring is active again.
            _around = null;
            return Clear();
        }

        ChunkKey centre = inner.Centre;
        MapSetRecord set = inner.MapSet;
        LoadedMap? mains = inner.Map(centre);
        // Same map set and centre means the ring cells are unchanged. Only a new centre map
        // instance can require a rebuild, and then only a regate.
        if (_around is { } around && around.Id == set.Id && around.Key == centre)
        {
            if (ReferenceEquals(around.Map, mains))
                return false;
            _around = (set.Id, centre, mains!);
            return Regate();
        }
        else
        {
            _around = (set.Id, centre, mains!);
        }

        HashSet<ChunkKey> wanted = [];
        for (int row = centre.Row - Reach; row <= centre.Row + Reach; row++)
        {
            for (int column = centre.Column - Reach; column <= centre.Column + Reach; column++)
            {
                // Chebyshev distance below Reach skips the inner 3×3. Around centre (5,5), only
                // cells with row or column 3 or 7 remain: 16 cells.
                if (Math.Max(Math.Abs(row - centre.Row), Math.Abs(column - centre.Column)) < Reach)
                    continue;
                // Cells the map set has no chunk for stay empty, for example past the map edge.
                if (set.Chunk(row, column) is { })
                    wanted.Add(centre with { Row = row, Column = column });
            }
        }

        bool changed = false;
        // Copied, because Unload removes from _maps during the loop.
        foreach (ChunkKey key in _maps.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            Unload(key);
            changed = true;
        }

        foreach (ChunkKey key in wanted.Where(k => !_maps.ContainsKey(k)))
        {
            ChunkEntry chunk = set.Chunk(key.Row, key.Column)!;
            LoadedMap map = LoadedMap.Scenery(game.Plugins.Get<MapRecord>(chunk.Map), key, game.Flags, game.Memory, set.Origin(key.Row, key.Column));
            _maps[key] = (chunk, map);
            Loaded?.Invoke(chunk, map);
            changed = true;
        }

        return changed;
    }

    /// Rebuilds every held chunk from its record and swaps in each rebuild whose
    /// objects changed state or look, announcing the swap with Unloading and
    /// Loaded.
    public bool Regate()
    {
        bool changed = false;
        // Copied, because the loop replaces entries in _maps.
        foreach ((ChunkKey key, (ChunkEntry chunk, LoadedMap old)) in _maps.ToList())
        {
            LoadedMap map = LoadedMap.Scenery(old.Record, key, game.Flags, game.Memory, old.Origin);
            // chunks whose scene objects all keep their state and look stay as they are
            if (old.Record.Objects.OfType<SceneObject>().All(o => old.IsActive(o.Index) == map.IsActive(o.Index) &&
                                                                  old.Look(o.Index) == map.Look(o.Index)))
                continue;
            // Unloading fires for the old map before the rebuilt one is stored and announced with
            // Loaded.
            Unload(key);
            _maps[key] = (chunk, map);
            Loaded?.Invoke(chunk, map);
            changed = true;
        }

        return changed;
    }

    /// Tells every held chunk goodbye, if there are any.
    public bool Clear()
    {
        if (_maps.Count == 0)
            return false;
        foreach (ChunkKey key in _maps.Keys.ToList())
            Unload(key);
        return true;
    }

    private void Unload(ChunkKey key)
    {
        (ChunkEntry chunk, LoadedMap map) = _maps[key];
        Unloading?.Invoke(chunk, map);
        _maps.Remove(key);
    }

    /// Same signature as the streamer's.
    public event Action<ChunkEntry, LoadedMap>? Loaded;
    public event Action<ChunkEntry, LoadedMap>? Unloading;
}
