using System.Collections.Concurrent;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Chunks;
using DRADALIA.Core.Lights;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Scenes;
using DRADALIA.Core.Trek;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// <summary>The floor streamer's scene: one <see cref="ChunkScenery"/> per streamed floor under it, in the float frame of the centre floor's origin.</summary>
public partial class ChunkStreamerView : Node3D
{
    readonly PluginSet _plugins;
    readonly Models _models;
    readonly ChunkStreamer _chunks;
    readonly Dictionary<LoadedMap, ChunkScenery> _loaded = [];
    readonly Dictionary<LoadedMap, ChunkScenery> _ringLoaded = [];
    readonly Dictionary<LoadedMap, Building> _building = [];
    readonly Dictionary<ChunkKey, ChunkScenery> _standIns = [];
    readonly Texture2D _shadow;
    readonly Wanderers? _wanderers;
    readonly Dictionary<Wanderer, WandererView> _views = [];
    readonly SceneryRing? _ring;
    readonly ChunkBuilder? _builder;
    readonly ConcurrentQueue<Building> _built = [];
    (RecordId, ChunkKey, bool)? _readAround;

    /// <summary>How close the focus has to come to a floor's square, in cells, for that floor to be built on this thread rather than queued.</summary>
    public const float NearBuild = 0.75f;

    /// <summary>Inside this distance of the focus a wanderer is built on this thread rather than through the builder.</summary>
    public const float NearBody = 40f;

    /// <summary>
    /// Godot needs a parameterless constructor. It leaves every field null, which is why _ExitTree
    /// checks _chunks first.
    /// </summary>
    public ChunkStreamerView() => _shadow = null!;

    public ChunkStreamerView(PluginSet plugins, Models models, ChunkStreamer chunks, Wanderers? wanderers, Texture2D shadow, SceneryRing? ring = null, ChunkBuilder? builder = null)
    {
        (_plugins, _models, _chunks, _wanderers, _shadow, _ring, _builder) = (plugins, models, chunks, wanderers, shadow, ring, builder);
        Name = "Chunks";
        // The placements draw in the frame of the centre's origin, which changes at every rebase: every moving member has to interpolate every rendered frame.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;

        // Floors already streamed are built and shown on this thread. Later ones arrive through
        // Loaded, which is subscribed only after this pass so none is added twice.
        foreach (var (chunk, map) in chunks.All)
            Show(map, Scenery(chunk, map, ring: false), ring: false);
        SyncWanderers();
        chunks.Loaded += Add;
        chunks.Unloading += Remove;
        // Without a ring nothing ring-related is subscribed, and _ExitTree stops at the same
        // point.
        if (ring is null) return;
        foreach (var (chunk, map) in ring.All)
            AddRing(chunk, map);
        ring.Loaded += AddRing;
        ring.Unloading += RemoveRing;
    }

    public ChunkStreamer Chunks => _chunks;

    /// <summary>How many ring floors have scenery behind them right now.</summary>
    public int RingCount => _ringLoaded.Count;

    /// <summary>How many floors are composed off thread and not yet swapped into the world.</summary>
    public int BuildingCount => _building.Count;

    // The ring is not a child, so freeing this node does not take it down.
    public override void _ExitTree()
    {
        if (_chunks is null) return;
        _chunks.Loaded -= Add;
        _chunks.Unloading -= Remove;
        if (_ring is null) return;
        _ring.Loaded -= AddRing;
        _ring.Unloading -= RemoveRing;
    }

    /// <summary>Drop everything pending, including whatever is already built and waiting to swap in, so nothing built for this node is added after the caller has freed it.</summary>
    public void Discard()
    {
        // Once the records are gone, any build that finishes later fails the identity check in
        // Flush.
        _building.Clear();
        while (_built.TryDequeue(out var built))
            built.Scenery?.Root.Free();
        foreach (var view in _views.Values)
            view.AbandonBuilt();
    }

    /// <summary>Where the floor sits in the float frame of the current centre, which is where every scenery placement in it lands.</summary>
    public Vector3 Origin(ChunkEntry chunk) => Vectors.ToGodot(Chunks.Origin(chunk));

    public IEnumerable<WandererView> Wanderers => _views.Values;
    public WandererView? View(Wanderer wanderer) => _views.GetValueOrDefault(wanderer);

    /// <summary>Bring the wanderer nodes in line with the whole array: one per wanderer.</summary>
    public void SyncWanderers()
    {
        var all = _wanderers?.All ?? [];
        // Copied to a list because entries are removed from _views inside the loop.
        foreach (var gone in _views.Keys.Where(w => !all.Contains(w)).ToList())
        {
            _views[gone].AbandonBuilt();
            _views[gone].QueueFree();
            _views.Remove(gone);
        }
        foreach (var wanderer in all.Where(w => !_views.ContainsKey(w)))
        {
            // A near wanderer gets no builder, so it is built on this thread straight away.
            bool near = System.Numerics.Vector3.Distance(wanderer.Body.Sphere.Position, Chunks.Focus) < NearBody;
            var views = _views[wanderer] = new WandererView(wanderer, _plugins, _models, _shadow, near ? null : _builder);
            AddChild(views);
        }
    }

    public void LightActors(WorldLights lights)
    {
        foreach (var (map, scenery) in _loaded)
            foreach (var placed in scenery.Objects)
                if (!placed.Object.Flags.HasFlag(SceneObjectFlags.Fullbright))
                    foreach (var level in placed.Levels)
                        if (level is { Animator: not null } && level.Node?.Visible == true)
                            N64Material.SetLights(level.Meshes, lights.ForActor(map.Origin + placed.Object.Position, map));
    }

    /// <summary>Light every wanderer.</summary>
    public void LightWanderers(WorldLights lights, ChunkStreamer chunks)
    {
        foreach (var view in _views.Values)
            view.Light(lights, chunks, false, 0f);
    }

    IEnumerable<ChunkScenery> Drawn => _loaded.Values.Concat(_ringLoaded.Values).Concat(_standIns.Values);

    public IEnumerable<Node3D> BillboardFacings => Drawn.SelectMany(c => c.Billboards);

    public void Fade(in SceneView view, ObjectDistance range)
    {
        foreach (var scenery in Drawn)
            scenery.Fade(view, range);
    }

    /// <summary>Remove one map object's placement from the floor it sits on, so a collected object stops being drawn the frame it is taken rather than waiting for the next chunk swap.</summary>
    public void PutOut(LoadedMap map, SceneObject o)
    {
        // Only the active floor is touched. A ring copy of the same cell keeps the object.
        if (_loaded.TryGetValue(map, out var scenery))
            scenery.Remove(o.Index);
    }

    /// <summary>Hand over every scrolling scene that should be drawn, in this streamer's frame. <paramref name="camera"/> and <paramref name="look"/> are where the caller is standing and looking, in Godot units. Each loaded floor's scenes are given when <see cref="ChunkView.Drawn"/> accepts that floor for this camera; the ring's are always given.</summary>
    public IEnumerable<ScrollingScene> DrawnScenes(Vector3 camera, Vector3 look)
    {
        var centre = Chunks.Centre;
        var floors = Chunks.MapSet;
        var right = Vectors.ToGodot(floors.Origin(centre.Row, centre.Column));
        // The camera is taken relative to the centre floor's origin in the XZ plane, which is the
        // frame ChunkView.Drawn works in.
        var eye = new System.Numerics.Vector2(camera.X - right.X, camera.Z - right.Z);
        // UnitX is passed for a look with no horizontal part, as when looking straight up or down.
        var flat = SafeNormalize.Of(new System.Numerics.Vector2(look.X, look.Z), System.Numerics.Vector2.UnitX);
        var cell = new System.Numerics.Vector2(floors.CellSize);
        // The centre's own declared seams, or the default while the centre has no scenery loaded.
        var forced = _loaded.Keys.FirstOrDefault(m => m.Key == centre)?.Record.DrawnNeighbours ?? default;
        foreach (var (map, scenery) in _loaded)
        {
            var neighbour = map.Key;
            if (ChunkView.Drawn(eye, flat, neighbour.Row - centre.Row, neighbour.Column - centre.Column, cell, forced))
                foreach (var scene in scenery.Scrolling())
                    yield return scene;
        }
        // The ring is drawn in full, whichever way the camera faces.
        foreach (var scenery in _ringLoaded.Values)
            foreach (var scene in scenery.Scrolling())
                yield return scene;
    }

    /// <summary>Editor data changed a floor's placements. No disk involved: rebuild the floor from whatever it loaded last — or queue it again if the last build is still on its way, so the build then running cannot swap out what was just set.</summary>
    public void Rebuild(LoadedMap map)
    {
        var chunk = Chunks.ChunkOf(map);
        if (chunk is null) return;
        // A floor still building is re-queued instead. The build now running no longer matches its
        // record and is freed in Flush.
        if (_building.Remove(map))
        {
            Queue(chunk, map, ring: false);
            return;
        }
        if (!_loaded.TryGetValue(map, out var scenery)) return;
        scenery.Root.QueueFree();
        _loaded.Remove(map);
        Show(map, Scenery(chunk, map, ring: false), ring: false);
    }

    /// <summary>Late resolution: the animator for one placed actor, wherever it is on the floors drawn now. Null while the card is still loading.</summary>
    public ActorAnimator? Animator(LoadedMap map, SceneObject actor)
    {
        if (!_loaded.TryGetValue(map, out var scenery)) return null;
        return scenery.Find(actor.Index)?.Levels.FirstOrDefault()?.Animator;
    }

    /// <summary>
    /// Swap in the next floor the worker has finished. A build that is no longer the one recorded for its floor — the streamer let the floor go, or <see cref="Queue"/> superseded it — is freed rather than left orphaned.
    /// </summary>
    public void Flush()
    {
        foreach (var view in _views.Values)
            view.TakeBuilt();

        // At most one floor is shown per call. Stale builds are freed without counting.
        while (_built.TryDequeue(out var built))
        {
            // Reference comparison: a newer Queue, Remove, RemoveRing or Discard has replaced or
            // dropped the record.
            if (_building.GetValueOrDefault(built.Map) != built)
            {
                built.Scenery?.Root.Free();
                continue;
            }
            _building.Remove(built.Map);
            // Scenery is null when Load threw on the worker, so the floor is built here instead.
            var scenery = built.Scenery ?? Scenery(built.Chunk, built.Map, built.Ring);
            // Between the build's snapshot and this frame an object may have been deactivated, which would otherwise show it standing.
            foreach (var placed in scenery.Objects.Where(p => !built.Map.IsActive(p.Object.Index)).ToList())
                scenery.Remove(placed.Object.Index);
            Show(built.Map, scenery, ring: built.Ring);
            return;
        }
    }

    /// <summary>Which cells of the drawn square carry a floor, as bits: bit (row + reach) × (2·reach + 1) + column + reach. The active floors, the ring and the stand-ins together.</summary>
    public int DrawnCells(int reach)
    {
        var centre = Chunks.Centre;
        var side = reach * 2 + 1;
        int drawn = 0;
        foreach (var key in _loaded.Keys.Concat(_ringLoaded.Keys).Select(m => m.Key).Concat(_standIns.Keys))
        {
            int row = key.Row - centre.Row + reach, column = key.Column - centre.Column + reach;
            // Example: reach 2 gives side 5. With centre (10,10), key (9,12) lands on row 1,
            // column 4, so it sets bit 9.
            if (key.MapSet != centre.MapSet || row < 0 || row >= side || column < 0 || column >= side) continue;
            drawn |= 1 << (row * side + column);
        }
        return drawn;
    }

    /// <summary>Take back the stand-ins whose floor is no longer building. A floor that is still building keeps its stand-in.</summary>
    public void Settle()
    {
        if (_standIns.Count == 0) return;
        // Floors are matched by key, since _building is keyed by LoadedMap. Copied to a list
        // before removing.
        foreach (var key in _standIns.Keys.Where(k => !_building.Keys.Any(m => m.Key == k)).ToList())
        {
            _standIns[key].Root.QueueFree();
            _standIns.Remove(key);
        }
    }

    /// <summary>Hand the worker the floors just beyond the streamed ones to read ahead: those two cells out from the centre, and three out as well while the scenery ring is active. Re-queued only when the map set, the centre or the ring changes, which drops the reads still pending.</summary>
    public void ReadAhead()
    {
        if (_builder is null || !Chunks.All.Any()) return;
        bool ring = _ring?.Active == true;
        var around = (Chunks.MapSet.Id, Chunks.Centre, ring);
        // The first call always passes, because _readAround starts null.
        if (_readAround == around) return;
        _readAround = around;
        _builder.DropReads();
        var centre = Chunks.Centre;
        var set = Chunks.MapSet;
        // Copied into locals so the worker's closure does not read this node's fields.
        var plugins = _plugins;
        var models = _models;
        var chunks = Chunks;
        int reach = ring ? 3 : 2;
        for (int row = centre.Row - reach; row <= centre.Row + reach; row++)
            for (int column = centre.Column - reach; column <= centre.Column + reach; column++)
            {
                // Ring distance, the larger of row and column steps. With centre (5,5), cell (3,7)
                // is step 2. Steps 0 and 1 are the streamed floors themselves.
                int step = Math.Max(Math.Abs(row - centre.Row), Math.Abs(column - centre.Column));
                if (step < 2) continue;
                var chunk = set.Chunk(row, column);
                if (chunk is null) continue;
                // Step 2 is prepared and warms party bodies. Step 3 only warms scenery assets.
                bool inner = step == 2;
                _builder.ReadAhead(() =>
                {
                    if (inner) chunks.Prepare(chunk);
                    foreach (var id in ChunkScenery.Assets(plugins, chunk))
                        models.Warm(id);
                    if (!inner)
                        return;
                    // The parties' bodies too, so the floor's actors are warm before it is built.
                    var record = plugins.TryGet<MapRecord>(chunk.Map);
                    if (record is null) return;
                    foreach (var party in record.Objects.OfType<MonsterPartyObject>())
                    {
                        var body = plugins.TryGet<DbRecord>(party.Entity)?.Body;
                        if (body is not null) models.Warm(body.Actor);
                    }
                });
            }
    }

    void Add(ChunkEntry chunk, LoadedMap map)
    {
        if (_builder is null || Near(chunk))
            Show(map, Scenery(chunk, map, ring: false), ring: false);
        else
            Queue(chunk, map, ring: false);
        SyncWanderers();
    }

    void Remove(ChunkEntry chunk, LoadedMap map)
    {
        // Dropping the record makes an in-flight build be freed in Flush.
        _building.Remove(map);
        if (_loaded.Remove(map, out var freed))
        {
            // With the ring active, the departing scenery stands in until the ring's copy of the
            // cell is shown.
            if (_ring?.Active == true && _builder is not null)
                StandIn(map.Key, freed);
            else
                freed.Root.QueueFree();
        }
        SyncWanderers();
    }

    void AddRing(ChunkEntry chunk, LoadedMap map)
    {
        if (_builder is null)
        {
            Show(map, Scenery(chunk, map, ring: true), ring: true);
            return;
        }
        Queue(chunk, map, ring: true);
    }

    void RemoveRing(ChunkEntry chunk, LoadedMap map)
    {
        _building.Remove(map);
        if (!_ringLoaded.Remove(map, out var freed)) return;
        // A load of the same cell can land before the eviction that followed it; the one on screen still answers here and the ring's copy is freed instead.
        if (_loaded.Keys.Any(m => m.Key == map.Key))
            freed.Root.QueueFree();
        else
            StandIn(map.Key, freed);
    }

    /// <summary>
    /// A class compared by reference, so each Queue call gives a distinct build.
    /// </summary>
    sealed class Building(ChunkEntry chunk, LoadedMap map, bool ring)
    {
        public ChunkEntry Chunk { get; } = chunk;
        public LoadedMap Map { get; } = map;
        public bool Ring { get; } = ring;
        /// <summary>
        /// Set on the worker. It stays null if Load threw.
        /// </summary>
        public ChunkScenery? Scenery { get; set; }
    }

    /// <summary>Whether the focus is within <see cref="NearBuild"/> cells of the floor's square, so its scenery is built on this thread rather than queued.</summary>
    bool Near(ChunkEntry chunk)
    {
        float size = Chunks.MapSet.CellSize;
        var origin = Chunks.Origin(chunk);
        var focus = Chunks.Focus;
        // Distance from the focus to the square spanning origin to origin + size, zero inside.
        // Example: size 100, origin X 0, focus X 150 gives dx 50. With dz 0, 50 < 75, so the floor
        // is near.
        float dx = Math.Max(Math.Max(origin.X - focus.X, focus.X - (origin.X + size)), 0);
        float dz = Math.Max(Math.Max(origin.Z - focus.Z, focus.Z - (origin.Z + size)), 0);
        return MathF.Sqrt(dx * dx + dz * dz) < NearBuild * size;
    }

    /// <summary>Capture the floor's gating here — on the thread the stage is on — and build it on the worker. Re-queueing a floor that is still building replaces its record, so a second edit during the build still lands, and whatever was drawn meanwhile stands until it does.</summary>
    void Queue(ChunkEntry chunk, LoadedMap map, bool ring)
    {
        // Gating is snapshotted here so the worker never reads live map state.
        var shown = map.Record.Objects.OfType<SceneObject>().ToDictionary(o => o.Index, o => (map.IsActive(o.Index), (int)map.Look(o.Index)));
        // This replaces any earlier record, so the earlier build is freed when it arrives.
        var building = _building[map] = new Building(chunk, map, ring);
        var plugins = _plugins;
        var models = _models;
        var set = Chunks.MapSet;
        // The finally enqueues even if Load throws, so Flush always sees the build and can fall
        // back to a build on this thread.
        _builder!.Build(() => { try { building.Scenery = ChunkScenery.Load(plugins, models, set, chunk, o => shown[o.Index].Item1, o => shown[o.Index].Item2, particles: !ring); } finally { _built.Enqueue(building); } });
    }

    void Show(LoadedMap map, ChunkScenery scenery, bool ring)
    {
        (ring ? _ringLoaded : _loaded)[map] = scenery;
        // Every scene gets its cell before the root enters the tree.
        foreach (var scene in scenery.Scenes)
            N64Material.SetChunkCell(scene, scenery.Chunk.Row, scenery.Chunk.Column);
        AddChild(scenery.Root);
        if (_standIns.Remove(map.Key, out var standIn))
            standIn.Root.QueueFree();
    }

    /// <summary>Keep a freed scene readable for wanderers until its replacement has entered the tree, replacing any earlier stand-in for the same cell.</summary>
    void StandIn(ChunkKey key, ChunkScenery scenery)
    {
        if (_standIns.Remove(key, out var previous))
            previous.Root.QueueFree();
        _standIns[key] = scenery;
    }

    ChunkScenery Scenery(ChunkEntry chunk, LoadedMap map, bool ring) =>
        ChunkScenery.Load(_plugins, _models, Chunks.MapSet, chunk, o => map.IsActive(o.Index), o => (int)map.Look(o.Index), particles: !ring);
}
