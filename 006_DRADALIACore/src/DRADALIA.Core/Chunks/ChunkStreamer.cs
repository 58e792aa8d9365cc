using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scenes;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Chunks;

/// <summary>
/// Keeps the chunks of a map set about the focus loaded: their collision enters the world and,
/// where a visible world is given, their surfaces are drawn. A chunk loaded again is activated
/// afresh.
/// </summary>
public sealed class ChunkStreamer
{
    private readonly PluginSet _plugins;
    private readonly GameState _game;
    private readonly ChunkSurfaces? _surfaces;
    private readonly Dictionary<ChunkKey, ChunkEntry> _chunks = new();
    private readonly Dictionary<ChunkKey, LoadedMap> _maps = new();

    public ChunkStreamer(PluginSet plugins, GameState game, CollisionWorld world,
        MapSetRecord set, VisibleWorld? visible = null)
    {
        _plugins = plugins;
        _game = game;
        World = world;
        Visible = visible;
        if (visible != null) _surfaces = new ChunkSurfaces(plugins);
        MapSet = set;
        // MapSet is already assigned so Change starts from a set; with no maps resident yet, its
        // Clear unloads nothing.
        Change(set);
    }

    public MapSetRecord MapSet { get; private set; } = null!;
    public CollisionWorld World { get; }
    public VisibleWorld? Visible { get; }

    /// <summary>Raised as a chunk of the map set becomes active or ceases to be.</summary>
    public event System.Action<ChunkEntry, LoadedMap>? Loaded;
    public event System.Action<ChunkEntry, LoadedMap>? Unloading;

    public ChunkKey Centre { get; private set; }
    public Vector3 Focus { get; private set; }

    public IEnumerable<(ChunkEntry Entry, LoadedMap Map)> All =>
        _maps.Select(m => (_chunks[m.Key], m.Value));

    /// <summary>The cell of the plane that <paramref name="position"/> falls in.</summary>
    public ChunkKey CellAt(Vector3 position) => new(MapSet.Id,
        (int)MathF.Floor(position.X / MapSet.CellSize),
        (int)MathF.Floor(position.Z / MapSet.CellSize));

    /// <summary>The chunk of the map set the cell of <paramref name="position"/> lies within.</summary>
    public ChunkEntry? ChunkAt(Vector3 position) =>
        _chunks.GetValueOrDefault(CellAt(position));

    /// <summary>The chunk of the map set with the given name, if any.</summary>
    public ChunkEntry? Find(string name) =>
        _chunks.Values.FirstOrDefault(c => c.Name == name);

    public Vector3 Origin(ChunkEntry chunk) => MapSet.Origin(chunk.Row, chunk.Column);
    public LoadedMap? Map(ChunkKey key) => _maps.GetValueOrDefault(key);
    public LoadedMap? MapAt(Vector3 position) => _maps.GetValueOrDefault(CellAt(position));

    /// <summary>The chunk of the set that <paramref name="map"/> was loaded for, if any.</summary>
    public ChunkEntry? ChunkOf(LoadedMap map) => _chunks.GetValueOrDefault(map.Key);

    /// <summary>Makes the chunks about <paramref name="position"/> the active ones and unloads the rest.</summary>
    public bool Update(Vector3 position)
    {
        Focus = position;
        // Cells are floored, not truncated, so an X of -1 with a cell size of 32 falls in cell -1
        // rather than 0.
        var centre = CellAt(position);
        Centre = centre;

        var wanted = new HashSet<ChunkKey>();
        // The wanted set is the 3×3 block of cells about the centre, less any cell the map set has
        // no chunk for.
        for (int r = centre.Row - 1; r <= centre.Row + 1; r++)
            for (int c = centre.Column - 1; c <= centre.Column + 1; c++)
            {
                var key = centre with { Row = r, Column = c };
                if (_chunks.ContainsKey(key)) wanted.Add(key);
            }

        bool changed = false;
        // Keys are copied first because Unload removes from _maps. All unloads run before any
        // load, so every Unloading is raised before the Loaded events of this update.
        foreach (var key in _maps.Keys.Where(k => !wanted.Contains(k)).ToList())
        {
            Unload(key);
            changed = true;
        }
        foreach (var key in wanted.Where(k => !_maps.ContainsKey(k)).ToList())
        {
            Load(_chunks[key]);
            changed = true;
        }
        return changed;
    }

    /// <summary>Converts ahead of time the scenes a chunk uses for drawing, where anything is drawn.</summary>
    public void Prepare(ChunkEntry chunk) => _surfaces?.Warm(chunk);

    /// <summary>Takes the chunks of another map set, dismissing whatever was active under it.</summary>
    public void Change(MapSetRecord set)
    {
        Clear();
        MapSet = set;
        // This must follow Clear: Unload looks up _chunks for the outgoing cells and would throw
        // once they are gone.
        _chunks.Clear();
        foreach (var chunk in set.Chunks) _chunks[ChunkKey.Of(set, chunk)] = chunk;
    }

    public void Clear()
    {
        foreach (var key in _maps.Keys.ToList()) Unload(key);
    }

    /// <summary>Re-evaluates the resident maps against the flags and memory, refreshing and
    /// returning those that changed.</summary>
    public IReadOnlyList<LoadedMap> Regate()
    {
        var changed = new List<LoadedMap>();
        // Every map is regated before any is refreshed, so a refresh sees the flags and memory
        // after all maps have changed.
        changed.AddRange(_maps.Values.Where(m => m.Regate(_game.Flags, _game.Memory)));
        var done = (IReadOnlyList<LoadedMap>)changed;
        foreach (var map in done) Refresh(map);
        return done;
    }

    /// <summary>Draws the surfaces of a resident map afresh.</summary>
    public void Refresh(LoadedMap map)
    {
        // Only redraws when the map resident under its key is this one, so a map already unloaded
        // or replaced puts nothing back into the visible world.
        if (Visible != null && _maps.GetValueOrDefault(map.Key) == map)
            Visible.Add(map.Key, _surfaces!.For(_chunks[map.Key], map), Origin(_chunks[map.Key]));
    }

    /// <summary>Returns the objects the resident maps put out for the view, refreshing each map that put any out.</summary>
    public IReadOnlyList<(LoadedMap Map, SceneObject Object)> PutOut(in SceneView view)
    {
        // The centre chunk's map is passed to every resident map; with no chunk under the centre
        // cell, nothing is put out.
        if (!_chunks.TryGetValue(Centre, out var chunk)) return System.Array.Empty<(LoadedMap, SceneObject)>();
        List<(LoadedMap, SceneObject)>? done = null;
        foreach (var map in _maps.Values)
        {
            // Comparing the count before and after means only maps that put out at least one
            // object are refreshed.
            int seen = done?.Count ?? 0;
            foreach (var obj in map.PutOut(view, _game.Memory, chunk.Map))
                (done ??= new()).Add((map, obj));
            if ((done?.Count ?? 0) > seen) Refresh(map);
        }
        return done ?? new List<(LoadedMap, SceneObject)>();
    }

    private void Load(ChunkEntry chunk)
    {
        var key = ChunkKey.Of(MapSet, chunk);
        var origin = Origin(chunk);
        var mesh = CollisionMesh.For(_plugins, chunk.Map);
        if (mesh != null && mesh.Count > 0) World.Add(key, mesh, origin);
        // A new LoadedMap is activated on every load, so a chunk that returns does not keep the
        // state of its earlier visit.
        var map = _maps[key] = LoadedMap.Activate(_plugins.Get<MapRecord>(chunk.Map), key,
            _game.Flags, _game.Memory, _game.Party, _game.Random.World, origin);
        Visible?.Add(key, _surfaces!.For(chunk, map), origin);
        Loaded?.Invoke(chunk, map);
    }

    private void Unload(ChunkKey cell)
    {
        // Raised before anything is removed, so handlers still find the map, its collision and its
        // surfaces in place.
        Unloading?.Invoke(_chunks[cell], _maps[cell]);
        _maps.Remove(cell);
        World.Remove(cell);
        Visible?.Remove(cell);
    }
}
