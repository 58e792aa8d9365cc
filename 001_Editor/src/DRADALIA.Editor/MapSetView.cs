/*
 * Shows one map set in a 3D sub-viewport, placing each chunk at its origin in the set. ShowAsync
 * reads the missing chunks' collision on a worker thread. It then loads their scenery on the main
 * thread, nearest ring first, and yields a frame whenever a batch runs past about 30 ms. Every
 * load and every Clear bumps a shared generation counter, and a load stops at its next checkpoint
 * once that counter has moved on. The toolbar's toggles and the static hidden-kinds set feed
 * Shown, ApplySceneFilters and RebuildMarkers, which decide what is drawn and which markers can be
 * picked. A selection draws rings and link lines, fills the side panel, and can roll a container's
 * loot or aim the view through a camera object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>
/// A whole map set, laid out at its real origins: every chunk's scenery and models, its collision,
/// and markers on the placed map objects, by type.
/// </summary>
public partial class MapSetView : VBoxContainer
{
    /// <summary>
    /// What a focus asks of a set's outlines: <paramref name="Chunks"/> set them out and
    /// <paramref name="Chunk"/> is the chunk the view opens showing, or null for no frame.
    /// <paramref name="Object"/> is a map object to select once it's loaded.
    /// </summary>
    public sealed record Focus(
        MapSetRecord Set,
        IReadOnlyList<ChunkEntry> Chunks,
        ChunkEntry? Chunk = null,
        RecordId? Object = null);

    /// <summary>A map object in the view: its id, the object, its chunk and its world position.</summary>
    private sealed record Marked(RecordId Id, MapObject Object, ChunkEntry Chunk, Vector3 Position);

    /// <summary>How framing re-aims a selection.</summary>
    private enum Framing
    {
        /// <summary>
        /// Leaves the camera where it is and only redraws the selection and its panel.
        /// </summary>
        None,
        /// <summary>Only when the object isn't on screen.</summary>
        OutOfView,
        /// <summary>
        /// Frames the object whatever the camera currently shows.
        /// </summary>
        Always,
    }

    /// <summary>Screen size of an object marker, in pixels.</summary>
    private const float MarkerPixels = 10f;

    /// <summary>
    /// Round screen-space point markers with a dark rim, pulled slightly toward the camera.
    /// </summary>
    private static readonly Shader MarkerShader = new()
    {
        Code =
            """
            shader_type spatial;
            render_mode unshaded, cull_disabled, skip_vertex_transform;
            uniform vec4 colour : source_color;
            uniform float size = 10.0;
            uniform float pull = 0.995;
            void vertex() {
                // Pulled toward the camera, so a marker on the ground isn't half buried.
                VERTEX = (MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).xyz * pull;
                POINT_SIZE = size;
            }
            void fragment() {
                float r = length(POINT_COORD * 2.0 - 1.0);
                if (r > 1.0) discard;
                ALBEDO = r > 0.72 ? vec3(0.0) : colour.rgb;
            }
            """,
    };

    /// <summary>
    /// Shared by the grid outlines and the selection's rings and link lines. With depth testing
    /// off, these lines show through terrain and collision.
    /// </summary>
    private static readonly StandardMaterial3D LineMaterial = new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        VertexColorUseAsAlbedo = true,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        NoDepthTest = true,
        RenderPriority = 2,
    };

    /// <summary>Kinds whose markers are left out; the legend's checkboxes toggle them.</summary>
    private static readonly HashSet<Type> HiddenKinds =
    [
        typeof(SceneObject),
        typeof(ReferencePointObject),
    ];

    /// <summary>
    /// The bottom line: it shows the hover text while that is non-empty, otherwise the load
    /// summary.
    /// </summary>
    private readonly Label _status;
    private readonly CheckBox _terrain;
    private readonly CheckBox _scenery;
    /// <summary>
    /// Its item ids are CollisionLayer.Colouring values, which the Colouring property reads back
    /// through GetSelectedId.
    /// </summary>
    private readonly OptionButton _collision;
    private readonly CheckBox _markers;
    private readonly CheckBox _pak;
    private readonly CheckBox _gate;
    private readonly CheckBox _grid;
    /// <summary>
    /// Visible only while some of the set's chunks are not loaded; pressing it loads the rest.
    /// </summary>
    private readonly Button _all;
    private readonly HFlowContainer _legend;
    private readonly HSplitContainer _split;
    private readonly SubViewportContainer _container;
    private readonly SubViewport _viewport;
    private readonly Camera3D _camera;
    private readonly Orbit _orbit;
    private readonly Node3D _world;
    private readonly Node3D _markerNode;
    private readonly Node3D _gridNode;
    private readonly Node3D _selection;
    private readonly CollisionLayer _collisionLayer = new();
    private readonly VBoxContainer _panel;
    private readonly Label _title;
    private readonly Button _open;
    private readonly Label _opened;
    private readonly Button _lookThrough;
    /// <summary>
    /// Seeded once per view from Random.Shared, so each Roll draws a fresh result rather than
    /// repeating one.
    /// </summary>
    private readonly Lcg _random = new((uint)Random.Shared.Next());
    private Window? _lootWindow;
    private readonly RecordFieldsView _fields;
    /// <summary>
    /// Loaded scenery keyed by the chunk's row and column. A key already present is never loaded
    /// again until Clear.
    /// </summary>
    private readonly Dictionary<(int Row, int Column), ChunkScenery> _chunks = [];
    /// <summary>
    /// Every map object of every loaded chunk, including those that Shown filters out.
    /// </summary>
    private readonly List<Marked> _objects = [];
    /// <summary>
    /// Only the objects whose markers are currently drawn. MarkerAt picks from this list, so hidden
    /// kinds can't be clicked.
    /// </summary>
    private readonly List<Marked> _shown = [];
    /// <summary>
    /// Maps a map record id to its chunk, so that an object id can be traced to the chunk it lives
    /// in.
    /// </summary>
    private readonly Dictionary<RecordId, ChunkEntry> _chunkOfMap = [];
    private PluginCatalog? _catalog;
    private Models? _models;
    private EditorGame? _game;
    private MapSetRecord? _set;
    private Marked? _selected;

    /// <summary>
    /// Bumped by every load and every clear: a background load the user has since left behind
    /// checks it before it builds a node.
    /// </summary>
    private int _generation;

    /// <summary>Paces the redraws of scrolling scenes.</summary>
    private readonly FrameGate _textureFrame = new(3);
    /// <summary>
    /// Fractional 60 Hz frames carried between _Process calls. For example, a delta of 0.025 s adds
    /// 1.5: one frame is used and 0.5 is kept for next time.
    /// </summary>
    private double _ticks;
    /// <summary>
    /// The last mouse-motion position, resolved in _Process so that hover picking and ray casting
    /// run at most once per frame.
    /// </summary>
    private Vector2? _pointer;
    /// <summary>
    /// Where the last press landed. A left release within 4 px of it counts as a click rather than
    /// a drag.
    /// </summary>
    private Vector2 _pressedAt;

    /// <summary>
    /// The summary is kept apart from the hover text so that clearing the hover brings the summary
    /// back.
    /// </summary>
    private string _summary = "";
    private string _hover = "";
    /// <summary>
    /// The camera position and chunk count at the last billboard facing. Facing is skipped while
    /// both are unchanged.
    /// </summary>
    private Vector3 _facedFrom;
    private int _facedChunks;

    /// <summary>
    /// Builds, from top to bottom, the toolbar, the viewport and side panel split, the legend and
    /// the status line. It then wires the toggles to the filter and recolour passes.
    /// </summary>
    public MapSetView()
    {
        _status = new Label { ClipText = true, CustomMinimumSize = new Vector2(0, 20) };

        CheckBox terrain = new() { Text = "Terrain", ButtonPressed = true, TooltipText = "Each chunk's scenes" };
        _terrain = terrain;
        CheckBox scenery = new()
        {
            Text = "Scenery",
            ButtonPressed = true,
            TooltipText = "The models scene objects place, each at its nearest level of detail",
        };
        _scenery = scenery;
        _collision = new OptionButton { TooltipText = "Collision" };
        CheckBox markers = new()
        {
            Text = "Objects",
            ButtonPressed = true,
            TooltipText = "A marker for each map object, by type. Click one to pick it.",
        };
        _markers = markers;
        CheckBox pak = new()
        {
            Text = "Expansion Pak",
            ButtonPressed = true,
            TooltipText = "Objects and triangles for playing with the Expansion Pak, as the runtime does, or without it",
        };
        _pak = pak;
        // Left unchecked; ShowAsync disables it when there is no editor game to read flags from.
        _gate = new CheckBox
        {
            Text = "Flags",
            TooltipText = "Leave out what isn't there with the editor's flags, as a chunk loads in the game: "
                + "a new game's, or a checkpoint's or save's loaded on a flag page",
        };
        _grid = new CheckBox { Text = "Chunk grid" };
        _all = new Button
        {
            Text = "Whole map set",
            TooltipText = "Load every chunk of the map set, not just those around this one",
        };
        _legend = new HFlowContainer();

        _split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };

        HFlowContainer bar = new();
        bar.AddChild(terrain);
        bar.AddChild(scenery);
        bar.AddChild(new Label { Text = "Collision" });
        // Each item's id is the Colouring value, not its position, so later reads go through
        // GetSelectedId.
        _collision.AddItem("off", (int)CollisionLayer.Colouring.Off);
        _collision.AddItem("by surface", (int)CollisionLayer.Colouring.Surface);
        _collision.AddItem("by role", (int)CollisionLayer.Colouring.Role);
        bar.AddChild(_collision);
        bar.AddChild(markers);
        bar.AddChild(pak);
        bar.AddChild(_gate);
        bar.AddChild(_grid);
        bar.AddChild(_all);
        AddChild(bar);

        // Stops the mouse and takes focus on click. Fly only moves the camera while this container
        // has focus.
        _container = new SubViewportContainer
        {
            Stretch = true,
            MouseFilter = MouseFilterEnum.Stop,
            FocusMode = FocusModeEnum.All,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // Given its own World3D, so its nodes and lighting stay apart from any other 3D world in
        // the editor.
        _viewport = new SubViewport { OwnWorld3D = true, Msaa3D = Viewport.Msaa.Msaa4X };
        _camera = new Camera3D { Fov = 50f };
        _orbit = new Orbit();
        _world = new Node3D { Name = "Chunks" };
        _markerNode = new Node3D { Name = "Markers" };
        _gridNode = new Node3D { Name = "Grid", Visible = false };
        _selection = new Node3D { Name = "Selection" };
        _container.AddChild(_viewport);
        _container.GuiInput += OnViewInput;
        // Leaving the view drops the pending pointer and clears the hover, so the status falls
        // back to the summary.
        _container.MouseExited += () =>
        {
            _pointer = null;
            SetStatus(hover: "");
        };
        _split.AddChild(_container);

        // Hidden until Select is given an object; Select also shows and hides its buttons per
        // object type.
        _panel = new VBoxContainer { Visible = false, CustomMinimumSize = new Vector2(380, 0) };
        _title = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _panel.AddChild(_title);
        _open = new Button
        {
            Text = "Open it in the loot window",
            TooltipText = "Roll what it holds, as opening it does, and show the loot window against the "
                + "editor's game, without setting its flags.",
        };
        _open.Pressed += Roll;
        _panel.AddChild(_open);
        _lookThrough = new Button
        {
            Text = "Look through it",
            TooltipText = "Put the view where this camera object puts the camera, aimed at where the player stands "
                + "to trigger it: the middle of its reach, or of the trigger triangles that name it, at the "
                + "player's height.",
        };
        _lookThrough.Pressed += LookThrough;
        _panel.AddChild(_lookThrough);
        _opened = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _panel.AddChild(_opened);
        _fields = new RecordFieldsView { SizeFlagsVertical = SizeFlags.ExpandFill };
        _panel.AddChild(_fields);
        _split.AddChild(_panel);
        AddChild(_split);

        AddChild(_legend);

        AddChild(_status);

        _viewport.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.125f, 0.133f, 0.165f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.45f, 0.45f, 0.45f),
            },
        });
        _viewport.AddChild(new DirectionalLight3D
        {
            LightEnergy = 0.8f,
            RotationDegrees = new Vector3(-50, 35, 0),
        });
        _viewport.AddChild(_camera);
        _viewport.AddChild(_world);
        // Hidden until ShowAsync finishes, which shows it unless the colouring is Off.
        _viewport.AddChild(_collisionLayer.Node);
        _viewport.AddChild(_markerNode);
        _viewport.AddChild(_gridNode);
        _viewport.AddChild(_selection);

        _collisionLayer.Node.Visible = false;

        terrain.Toggled += (_) => ApplyFilters();
        scenery.Toggled += (_) => ApplyFilters();
        markers.Toggled += (_) => ApplyFilters();
        _gate.Toggled += (_) => ApplyFilters();
        // The Pak switch changes both which objects pass Shown and which collision triangles
        // Recolour draws, so it runs both passes.
        pak.Toggled += (_) =>
        {
            ApplyFilters();
            Recolour();
        };
        _collision.ItemSelected += (_) => Recolour();
        _grid.Toggled += (on) => _gridNode.Visible = on;
        // Asks for every chunk of the set. Because the catalog, models and set are unchanged,
        // ShowAsync keeps what is loaded and adds only the missing chunks.
        _all.Pressed += () =>
        {
            if (_set is not null && _catalog is not null && _models is not null)
            {
                BackgroundTask.Report(ShowAsync(
                    _catalog,
                    _models,
                    _game,
                    new(_set, _set.Chunks)));
            }
        };
        // Links that the fields view opens are passed on through this view's own Opened event.
        _fields.Opened += (RecordId id) => Opened?.Invoke(id);

        // What a drag orbits around: the collision under the pointer.
        _orbit.PointUnder = (Vector2 point) => Cast(point)?.Point;
        // The orbit's near limit, kept small so the camera can come close to small objects.
        _orbit.Near = 0.05f;
    }

    /// <summary>Raised with a record the user asks to open.</summary>
    public event Action<RecordId>? Opened;

    /// <summary><param name="mode">off, surface, role.</param></summary>
    public void SetCollision(string mode)
    {
        // Any string other than "surface" or "role", including null or empty, selects Off.
        _collision.Select(mode switch { "surface" => (int)CollisionLayer.Colouring.Surface, "role" => (int)CollisionLayer.Colouring.Role, _ => (int)CollisionLayer.Colouring.Off });
        Recolour();
    }

    public void Clear()
    {
        // Bumping the generation makes any load still awaiting stop at its next check instead of
        // adding nodes to a cleared view.
        _generation++;
        foreach (ChunkScenery c in _chunks.Values)
        {
            // QueueFree removes each root at the end of the frame; the dictionary is emptied at
            // once.
            c.Root.QueueFree();
        }

        _chunks.Clear();
        _collisionLayer.Clear();
        _objects.Clear();
        _chunkOfMap.Clear();
        SetStatus("", "");
        _set = null;
        _catalog = null;
        _models = null;
        // Clearing the selection hides the side panel. The next call, with no objects left, frees
        // every marker and rebuilds the legend.
        Select(null);
        RebuildMarkers();
        foreach (Node n in _gridNode.GetChildren())
        {
            n.QueueFree();
        }
    }

    /// <summary>
    /// Loads the focus's chunks that aren't loaded yet, frames them, then selects the focused
    /// object if it is among the loaded objects. Chunks from an earlier call for the same set are
    /// kept.
    /// </summary>
    public async Task ShowAsync(
        PluginCatalog catalog,
        Models models,
        EditorGame? game,
        Focus focus)
    {
        // A different catalog, model store or set id means nothing loaded can be reused.
        if (!ReferenceEquals(_catalog, catalog)
            || !ReferenceEquals(_models, models)
            || _set?.Id != focus.Set.Id)
        {
            Clear();
        }

        // Captured after any Clear above, so only a later Clear or ShowAsync can make this load
        // stale.
        int generation = ++_generation;
        (_catalog, _models, _game, _set) = (catalog, models, game, focus.Set);
        // Flag gating needs the game's flags, so it is disabled without a game.
        _gate.Disabled = game is null;
        // TryAdd keeps the first chunk listed for a map if a map appears more than once.
        foreach (ChunkEntry c in focus.Set.Chunks)
        {
            _chunkOfMap.TryAdd(c.Map, c);
        }

        // The focused object's own chunk, when it's known, is the one loaded first and centred on.
        RecordId? target = focus.Object;
        // For example, an object id whose map is known resolves to that map's chunk. An id from an
        // unknown map falls back to the focus chunk, which may itself be null.
        ChunkEntry? centre = target is { } t && _chunkOfMap.TryGetValue(MapRecord.MapOf(t), out ChunkEntry? of)
            ? of
            : focus.Chunk;
        // Nearest to the centre first, by ring.
        List<ChunkEntry> missing = [.. focus.Chunks
            .Where(c => !_chunks.ContainsKey((c.Row, c.Column)))
            .OrderBy(c => centre is null
                ? 0
                : Math.Max(Math.Abs(c.Row - centre.Row), Math.Abs(c.Column - centre.Column)))];

        // Collision files are read on a background thread.
        PluginSet plugins = catalog.Plugins;
        // One worker pass reads every missing chunk's collision. A chunk whose map has no "glb"
        // asset gets an empty triangle list.
        Dictionary<ChunkEntry, IReadOnlyList<CollisionTriangle>> collision = await Task.Run(()
            => missing.ToDictionary(static c => c, c =>
            {
                string? file = plugins.FindAsset(c.Map, "glb");
                return file is null ? (IReadOnlyList<CollisionTriangle>)[] : CollisionMesh.Read(File.ReadAllBytes(file));
            }));
        // The user may have cleared or moved on while the files were read.
        if (generation != _generation)
        {
            return;
        }

        // A chunk can already have collision while its scenery is missing, after a load that
        // stopped part way. Skipping such chunks keeps their triangles and grid cell from being
        // added twice.
        foreach (ChunkEntry chunk in missing.Where(c => !_collisionLayer.Contains(c)))
        {
            Vector3 origin = focus.Set.Origin(chunk.Row, chunk.Column).ToGodot();
            _collisionLayer.Add(chunk, collision[chunk], origin, Colouring, _pak.ButtonPressed);
            // Comes after Add, because the cell's height is taken from the chunk's collision
            // bounds.
            AddGridCell(chunk, origin);
        }

        // Without an object, a focused chunk is framed on its own; otherwise the chunks, or the
        // object's chunk, are framed when they're newly loaded.
        if (target is null && focus.Chunk is not null)
        {
            // For example, a focus naming a chunk but no object always re-frames that chunk, even
            // when everything is already loaded.
            FrameCells([focus.Chunk]);
        }
        else if (target is null ? missing.Count == focus.Chunks.Count : missing.Count > 0 && centre is not null)
        {
            // With no object and no chunk, the set is framed only when none of it was loaded
            // before. With an object, its chunk is framed only when something new is loading and
            // that chunk is known.
            FrameCells(target is null ? focus.Chunks : [centre]);
        }

        // Counts the chunks as they will stand after this load, so the button doesn't flicker
        // while chunks arrive.
        _all.Visible = _chunks.Count + missing.Count < focus.Set.Chunks.Count;
        Stopwatch clock = Stopwatch.StartNew();
        for (int i = 0; i < missing.Count; i++)
        {
            ChunkEntry chunk = missing[i];
            Vector3 origin = focus.Set.Origin(chunk.Row, chunk.Column).ToGodot();
            // Stored before its root joins the tree, so the scene filters applied while waiting
            // already cover it.
            ChunkScenery chunkScenery = _chunks[(chunk.Row, chunk.Column)] = ChunkScenery.Load(
                plugins,
                models,
                focus.Set,
                chunk,
                _ => true,
                particles: true);
            _world.AddChild(chunkScenery.Root);
            foreach (PlacedObject p in chunkScenery.Objects)
            {
                // No gate: each placement shows its first level.
                p.Levels.FirstOrDefault(l => l is not null)?.Show(0xFF);
            }

            // Object ids come from the chunk's map and the object's index. Positions are moved
            // from chunk-local space to set space by adding the chunk's origin.
            foreach (MapObject o in plugins.Get<MapRecord>(chunk.Map).Objects)
            {
                _objects.Add(new(MapRecord.VoxelId(chunk.Map, o.Index), o, chunk, o.Position.ToGodot() + origin));
            }

            // Yields only after 30 ms of work, and never after the last chunk. The final pass
            // below covers that chunk.
            if (clock.ElapsedMilliseconds > 30 && i < missing.Count - 1)
            {
                SetStatus($"Loading {focus.Set.Label}: {i + 1:N0} of {missing.Count:N0} chunks…");
                // Applies the toolbar's toggles to the chunks loaded so far; markers wait for
                // ApplyFilters at the end.
                ApplySceneFilters();
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (generation != _generation)
                {
                    return;
                }

                clock.Restart();
            }
        }

        _collisionLayer.Node.Visible = Colouring != CollisionLayer.Colouring.Off;
        ApplyFilters();
        _all.Visible = _chunks.Count < focus.Set.Chunks.Count;
        SetStatus(Summary());
        // When new chunks loaded, the focused object is always framed; otherwise only when it is
        // off screen. An id that matches no loaded object clears the selection.
        Select(target is { } put
            ? _objects.FirstOrDefault(m => m.Id == put)
            : null, missing.Count > 0 ? Framing.Always : Framing.OutOfView);
    }

    /// <summary>How collision is coloured, as picked.</summary>
    private CollisionLayer.Colouring Colouring => (CollisionLayer.Colouring)_collision.GetSelectedId();

    /// <summary>
    /// Counts the objects that pass the Pak and flag switches, including kinds whose legend boxes
    /// are unchecked. It needs _set, which every caller checks first.
    /// </summary>
    private string Summary()
    {
        int shown = _objects.Count(m => Shown(m.Object));
        return $"{_set!.Label}: {_chunks.Count:N0} of {_set.Chunks.Count:N0} chunks, cells {_set.CellSize:0.##} apart, "
            + $"{_collisionLayer.Triangles:N0} triangles, {shown:N0} objects";
    }

    public override void _Process(double delta)
    {
        // Nothing animates or faces the camera while the view is hidden or empty.
        if (!IsVisibleInTree() || _chunks.Count == 0)
        {
            return;
        }

        // Billboards face the camera again when it moves or a chunk arrives.
        if (_camera.GlobalPosition != _facedFrom || _chunks.Count != _facedChunks)
        {
            _facedFrom = _camera.GlobalPosition;
            _facedChunks = _chunks.Count;
            // Re-faces the billboards of all loaded chunks toward the camera.
            Billboards.Face(_chunks.Values.SelectMany(c => c.Billboards), _facedFrom, null);
        }

        _ticks += delta * 60.0;
        int frames = (int)_ticks;
        _ticks -= frames;
        // Scrolling scenes are redrawn only when the gate lets a tick through and terrain or
        // scenery is showing.
        if (_textureFrame.Tick(frames) > 0 && (_terrain.ButtonPressed || _scenery.ButtonPressed))
        {
            foreach (ScrollingScene t in _chunks.Values.SelectMany(c => c.Scrolling()))
            {
                t.Draw();
            }
        }

        Fly(delta);
        if (_pointer is Vector2 point)
        {
            _pointer = null;
            // Resolved once per frame, from the latest motion only.
            ShowHover(point);
        }
    }

    /// <summary>
    /// Free-fly while the view has keyboard focus (a click on it): WASD ahead and across in the
    /// direction the camera faces, QE up and down, SHIFT three times faster. A step scales with
    /// the orbit's distance.
    /// </summary>
    private void Fly(double delta)
    {
        // A held key gives 1, otherwise 0, so opposite keys cancel out: D with A gives 0 across.
        static float Held(Key key) => Input.IsKeyPressed(key) ? 1f : 0f;
        if (!_container.HasFocus())
        {
            return;
        }

        // W pressed alone gives -1 on the third axis and S gives +1.
        Vector3 move = FreeFly.Direction(
            _camera.GlobalBasis,
            Held(Key.D) - Held(Key.A),
            Held(Key.E) - Held(Key.Q),
            Held(Key.S) - Held(Key.W));
        if (move == Vector3.Zero)
        {
            return;
        }

        // For example, at an orbit distance of 100 with Shift held, the camera flies 300 units a
        // second. Distances below 5 or above 2000 are clamped first.
        float step = Mathf.Clamp(_orbit.Distance, 5f, 2000f) * (Input.IsKeyPressed(Key.Shift) ? 3f : 1f);
        // Normalised first, so a diagonal key pair moves no faster than a single key.
        _orbit.Fly(_camera, move.Normalized() * step * (float)delta);
    }

    /// <summary>
    /// Applies only the Pak and flag switches; HiddenKinds is applied separately by RebuildMarkers.
    /// </summary>
    private bool Shown(MapObject o)
    {
        // With the Pak switch on, objects marked Without are dropped; with it off, objects marked
        // With are. Objects of any other variant pass either way.
        if (o.Pak == (_pak.ButtonPressed ? PakVariant.Without : PakVariant.With))
        {
            return false;
        }

        // Flags are checked only when the gate is ticked and a game exists.
        return !_gate.ButtonPressed
            || _game is null
            || MapObjectPresence.There(o, _game.Network.IsSet);
    }

    /// <summary>
    /// Re-runs every filter. An existing selection is then re-selected without moving the camera,
    /// so its panel's "isn't there" note follows the new switches.
    /// </summary>
    private void ApplyFilters()
    {
        ApplySceneFilters();
        RebuildMarkers();
        if (_set is not null && _chunks.Count > 0)
        {
            SetStatus(Summary());
        }

        if (_selected is { } m)
        {
            Select(m, Framing.None);
        }
    }

    /// <summary>
    /// A chunk root's child named "Scenery" follows the Scenery box, and every other Node3D child
    /// follows Terrain. Placed objects are shown or hidden through Shown.
    /// </summary>
    private void ApplySceneFilters()
    {
        foreach (ChunkScenery c in _chunks.Values)
        {
            foreach (Node3D n in c.Root.GetChildren().OfType<Node3D>())
            {
                n.Visible = n.Name == "Scenery" ? _scenery.ButtonPressed : _terrain.ButtonPressed;
            }

            foreach (PlacedObject p in c.Objects)
            {
                p.Node.Visible = Shown(p.Object);
            }
        }
    }

    /// <summary>Rebuilds whatever draws collision: by <see cref="Colouring"/>.</summary>
    private void Recolour()
    {
        // The Pak switch is passed along, so the collision colouring follows it.
        _collisionLayer.Recolour(Colouring, _pak.ButtonPressed);
        RebuildLegend();
    }

    /// <summary>
    /// Draws one point mesh per recognised kind, holding that kind's shown objects. Kinds in
    /// HiddenKinds and kinds with nothing shown draw nothing.
    /// </summary>
    private void RebuildMarkers()
    {
        foreach (Node n in _markerNode.GetChildren())
        {
            n.QueueFree();
        }

        _shown.Clear();
        // The Objects box hides the whole node, but _shown is still filled; MarkerAt checks the
        // box itself.
        _markerNode.Visible = _markers.ButtonPressed;
        foreach ((Type type, MapObjects.Kind kind) in MapObjects.Kinds)
        {
            if (HiddenKinds.Contains(type))
            {
                continue;
            }

            // Matched on the exact runtime type, so an object only counts under a kind listed for
            // its own class.
            List<Marked> members = [.. _objects.Where(m => m.Object.GetType() == type && Shown(m.Object))];
            if (members.Count == 0)
            {
                continue;
            }

            _shown.AddRange(members);
            // The pull of 0.995 matches the shader's default, so ordinary markers sit just in
            // front of the surface they mark.
            _markerNode.AddChild(Points([.. members.Select(m => m.Position)], kind.Colour, MarkerPixels, 0.995f));
        }

        RebuildLegend();
    }

    /// <summary>A point mesh drawn with <see cref="MarkerShader"/>.</summary>
    private static MeshInstance3D Points(Vector3[] positions, Color colour, float size, float pull)
    {
        // Godot expects a surface array of length ArrayType.Max, with unused slots left null; only
        // the vertices are set here.
        Godot.Collections.Array surface = [];
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = positions;
        ArrayMesh mesh = new();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Points, surface);
        // Every marker mesh gets its own material, so colour, size and pull can differ per call.
        ShaderMaterial material = new() { Shader = MarkerShader, RenderPriority = 1 };
        material.SetShaderParameter("colour", colour);
        material.SetShaderParameter("size", size);
        material.SetShaderParameter("pull", pull);
        return new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>Checkboxes for the kinds recognised, counts, and click to show or hide one.</summary>
    private void RebuildLegend()
    {
        // QueueFree removes the old boxes at frame end. This includes the box whose toggle
        // triggered the rebuild, since RebuildMarkers calls back here.
        foreach (Node node in _legend.GetChildren())
        {
            node.QueueFree();
        }

        // Counts per exact type among the objects passing the Pak and flag switches. A kind with
        // no such object gets no box.
        Dictionary<Type, int> counts = _objects
            .Where(m => Shown(m.Object))
            .GroupBy(static m => m.Object.GetType())
            .ToDictionary(static g => g.Key, static g => g.Count());
        foreach ((Type type, MapObjects.Kind kind) in MapObjects.Kinds)
        {
            if (!counts.TryGetValue(type, out int n))
            {
                continue;
            }

            CheckBox box = new() { Text = $"{kind.Name} {n:N0}", ButtonPressed = !HiddenKinds.Contains(type), Icon = Swatch(kind.Colour) };
            // HiddenKinds is static, so unticking a kind here hides it in every MapSetView and in
            // any later load.
            box.Toggled += on =>
            {
                if (on)
                {
                    HiddenKinds.Remove(type);
                }
                else
                {
                    HiddenKinds.Add(type);
                }

                RebuildMarkers();
            };
            _legend.AddChild(box);
        }

        // The collision colouring's key is shown after the kinds as flat, unclickable buttons with
        // colour swatches.
        foreach ((string label, Color colour) in _collisionLayer.Legend(Colouring))
        {
            _legend.AddChild(new Button
            {
                Text = label,
                Icon = Swatch(colour),
                Flat = true,
                FocusMode = FocusModeEnum.None,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
    }

    /// <summary>
    /// A 12 by 12 icon filled with the one colour.
    /// </summary>
    private static ImageTexture Swatch(Color colour)
    {
        Image image = Image.CreateEmpty(12, 12, false, Image.Format.Rgba8);
        image.Fill(colour);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The chunk's cell outlined at the height of its collision's centre, or of its origin
    /// without collision, and labelled with the chunk's name.
    /// </summary>
    private void AddGridCell(ChunkEntry chunk, Vector3 origin)
    {
        // The cell spans from the origin to origin plus the cell size on X and Z. For example, a
        // cell size of 100 at origin (200, y, 300) reaches (300, y, 400).
        float s = _set!.CellSize;
        float y = _collisionLayer.Bounds(chunk) is { } b ? b.GetCenter().Y : origin.Y;
        ImmediateMesh mesh = new();
        mesh.SurfaceBegin(Mesh.PrimitiveType.LineStrip, LineMaterial);
        mesh.SurfaceSetColor(new Color(0.5f, 0.69f, 1f, 0.6f));
        // Five corners with the first repeated, so the line strip closes the square.
        foreach ((float x, float z) in new[] { (0f, 0f), (s, 0f), (s, s), (0f, s), (0f, 0f) })
        {
            mesh.SurfaceAddVertex(new Vector3(origin.X + x, y, origin.Z + z));
        }

        mesh.SurfaceEnd();
        _gridNode.AddChild(new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        // Placed at the cell's centre at a fixed screen size, and drawn over everything so the
        // name is readable through terrain.
        _gridNode.AddChild(new Label3D
        {
            Text = chunk.Name,
            Position = new Vector3(origin.X + (s / 2), y, origin.Z + (s / 2)),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            PixelSize = 0.0012f,
            FontSize = 28,
            OutlineSize = 8,
            NoDepthTest = true,
            Modulate = new Color(0.75f, 0.85f, 1f),
        });
    }

    /// <summary>
    /// Frames the chunks' cells: each chunk's collision clipped to its cell, or the flat cell
    /// itself where the chunk has no collision inside it.
    /// </summary>
    private void FrameCells(IEnumerable<ChunkEntry> chunks)
    {
        MapSetRecord set = _set!;

        // The cell is made a very tall box, so intersecting it clips collision only in X and Z,
        // never in height.
        const float huge = 1e6f;
        Aabb? bounds = null;
        foreach (ChunkEntry chunk in chunks)
        {
            Vector3 origin = set.Origin(chunk.Row, chunk.Column).ToGodot();
            Aabb cell = new(
                new Vector3(origin.X, -huge, origin.Z),
                new Vector3(set.CellSize, 2 * huge, set.CellSize));
            // Triangles lying outside the cell would otherwise pull the frame toward neighbouring
            // cells.
            Aabb piece = _collisionLayer.Bounds(chunk) is { } b
                ? b.Intersection(cell)
                : new Aabb(new Vector3(origin.X, 0, origin.Z), new Vector3(set.CellSize, 0, set.CellSize));
            // A chunk whose collision lies wholly outside its cell has an empty intersection, and
            // the flat cell at height 0 is used instead.
            Aabb one = piece.Size is { X: > 0, Z: > 0 }
                ? piece
                : new Aabb(new Vector3(origin.X, 0, origin.Z), new Vector3(set.CellSize, 0, set.CellSize));
            bounds = bounds is { } a ? a.Merge(one) : one;
        }

        if (bounds is not { } b2)
        {
            return;
        }

        // Sized from the set's largest row or column index. For example, a largest index of 9 and
        // cells of 500 give 10 × 500 × 4 = 20000, while small sets keep 10000.
        _orbit.Far = Mathf.Max(10000f, (1 + set.Chunks.Max(c => Math.Max(c.Row, c.Column))) * set.CellSize * 4f);
        _orbit.Pitch = -0.85f;
        _orbit.Yaw = 0.35f;
        // Frames the merged box with 0.6 of its half-diagonal, and never less than 3.
        _orbit.Frame(_camera, b2.GetCenter(), Mathf.Max(b2.Size.Length() / 2f, 5f) * 0.6f);
    }

    /// <summary>The nearest shown marker within a few pixels of a click, if any.</summary>
    private Marked? MarkerAt(Vector2 point)
    {
        // Markers can't be picked while the Objects box is off, even though _shown still lists
        // them.
        if (!_markers.ButtonPressed)
        {
            return null;
        }

        Marked? best = null;
        float nearest = float.MaxValue;
        foreach (Marked m in _shown)
        {
            if (_camera.IsPositionBehind(m.Position))
            {
                continue;
            }

            float d = _camera.UnprojectPosition(m.Position).DistanceTo(point);
            // Only markers within 8 px of the point are considered.
            if (d > 8f)
            {
                continue;
            }

            // Rounded so that nearly-equally-near markers tie on screen distance and the one
            // nearer the camera wins.
            float key = MathF.Round(d) * 1_000_000 + _camera.GlobalPosition.DistanceTo(m.Position);
            // For example, markers at 2.8 px and 3.2 px both round to 3, so the one 40 units from
            // the camera beats the one 90 units away. A marker at 1.9 px rounds to 2 and beats
            // both, whatever its depth.
            if (key < nearest)
            {
                (nearest, best) = (key, m);
            }
        }

        return best;
    }

    /// <summary>
    /// Handles a double-click, a press and a short left click here. Presses and motion are also
    /// passed on to the orbit; the double-click and the click return before it.
    /// </summary>
    private void OnViewInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton { Pressed: true, DoubleClick: true, ButtonIndex: MouseButton.Left } db:
                // The camera stays where it is: the orbit's target moves to the hit point, and its
                // distance is set to the camera's current distance from that point.
                if (Cast(db.Position) is { } hit)
                {
                    _orbit.Distance = _camera.GlobalPosition.DistanceTo(hit.Point);
                    _orbit.Target = hit.Point;
                    _orbit.Apply(_camera);
                }

                return;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle } press:
                // Focus is what lets Fly read the keyboard.
                _container.GrabFocus();
                _pressedAt = press.Position;
                break;
            // A left release within 4 px of the press is a click. A marker under it raises Opened
            // with the object's id; otherwise the selection is cleared.
            case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } release
                when release.Position.DistanceTo(_pressedAt) < 4:
                if (MarkerAt(release.Position) is { } marked)
                {
                    Opened?.Invoke(marked.Id);
                }
                else
                {
                    Select(null);
                }

                return;
            case InputEventMouseMotion motion:
                // Resolved into the status line on the next frame.
                _pointer = motion.Position;
                break;
        }

        _orbit.Handle(e, _camera);
    }

    /// <summary>
    /// A null argument keeps that part as it was, while an empty string clears it.
    /// </summary>
    private void SetStatus(string? summary = null, string? hover = null)
    {
        _summary = summary ?? _summary;
        _hover = hover ?? _hover;
        _status.Text = _hover.Length > 0 ? _hover : _summary;
    }

    /// <summary>The collision the ray through <paramref name="point"/> strikes, if any.</summary>
    private CollisionLayer.Hit? Cast(Vector2 point)
        => _collisionLayer.Cast(_camera.ProjectRayOrigin(point), _camera.ProjectRayNormal(point));

    /// <summary>
    /// A marker under the pointer takes priority. Failing that, the collision triangle under the
    /// ray is described; failing both, the hover text is cleared.
    /// </summary>
    private void ShowHover(Vector2 point)
    {
        if (MarkerAt(point) is { } m)
        {
            SetStatus(hover: $"{_catalog!.Describe(m.Object)} · object {m.Object.Index} in {m.Chunk.Name} · {m.Id}");
            return;
        }

        if (Cast(point) is not { } hit)
        {
            SetStatus(hover: "");
            return;
        }

        CollisionTriangle triangle = hit.Triangle;
        // The hit point in chunk-local space, found by subtracting the chunk's origin.
        Vector3 local = hit.Point - _set!.Origin(hit.Chunk.Row, hit.Chunk.Column).ToGodot();
        // Only the Passable and SeeThrough flags are reported; the other flag bits are masked off.
        CollisionFlags flags = triangle.Flags & (CollisionFlags.Passable | CollisionFlags.SeeThrough);
        SetStatus(hover: $"{hit.Chunk.Name} · {SurfaceNames.Of(triangle.Surface)} · {CollisionLayer.RoleName((int)triangle.Role)}"
            + (flags != CollisionFlags.None ? $" · {flags}" : "")
            + $" · ({hit.Point.X:F1}, {hit.Point.Y:F1}, {hit.Point.Z:F1}), in the chunk "
            + $"({local.X:F1}, {local.Y:F1}, {local.Z:F1})");
    }

    /// <summary>
    /// Replaces the selection's drawn nodes and the side panel. Without a catalog, the panel stays
    /// hidden even for a non-null object.
    /// </summary>
    private void Select(Marked? marked, Framing framing = Framing.None)
    {
        _selected = marked;
        foreach (Node n in _selection.GetChildren())
        {
            n.QueueFree();
        }

        _panel.Visible = marked is not null;
        if (marked is null || _catalog is not { } catalog)
        {
            return;
        }

        MapObject o = marked.Object;
        MapObjects.Kind kind = MapObjects.KindOf(o);
        // A large white point under a smaller point in the kind's colour gives a rimmed highlight.
        // Their pulls of 0.98 and 0.97 sit nearer the camera than the 0.995 of ordinary markers.
        _selection.AddChild(Points([marked.Position], Colors.White, 18, 0.98f));
        _selection.AddChild(Points([marked.Position], kind.Colour, 12, 0.97f));

        // Lines to every map object the record's fields name.
        JsonObject json = MapObjects.Json(catalog.Plugins, marked.Id);
        ImmediateMesh mesh = new();
        mesh.SurfaceBegin(Mesh.PrimitiveType.Lines, LineMaterial);
        if (o.Radius > 0)
        {
            // Its radius, as a ring in each axis plane.
            mesh.SurfaceSetColor(new Color(kind.Colour, 0.6f));
            const int sides = 48;
            for (int i = 0; i < sides; i++)
            {
                // Each of the 48 steps adds one segment per axis plane, so 144 line segments make
                // up three rings of the object's radius.
                foreach (Func<float, Vector3> plane in new Func<float, Vector3>[]
                {
                    t => new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t)),
                    t => new Vector3(Mathf.Cos(t), Mathf.Sin(t), 0),
                    t => new Vector3(0, Mathf.Cos(t), Mathf.Sin(t)),
                })
                {
                    float a = Mathf.Tau * i / sides;
                    float b = Mathf.Tau * (i + 1) / sides;
                    mesh.SurfaceAddVertex(marked.Position + (plane(a) * o.Radius));
                    mesh.SurfaceAddVertex(marked.Position + (plane(b) * o.Radius));
                }
            }
        }

        mesh.SurfaceSetColor(new Color(1, 1, 1, 0.9f));
        // Every string in the record's JSON that parses as a "voxel" id counts as a link, once
        // each. Links to objects in chunks that aren't loaded are dropped.
        List<Marked> linked =
        [
            .. Links(json)
                .Where(id => id.Type == "voxel")
                .Distinct()
                .Select(id => _objects.FirstOrDefault(m => m.Id == id))
                .OfType<Marked>(),
        ];
        foreach (Marked link in linked)
        {
            mesh.SurfaceAddVertex(marked.Position);
            mesh.SurfaceAddVertex(link.Position);
        }

        // A degenerate segment, so the surface is never empty.
        mesh.SurfaceAddVertex(marked.Position);
        // A Lines surface with no vertices would fail to build, which can happen when there is no
        // radius and no link.
        mesh.SurfaceAddVertex(marked.Position);
        mesh.SurfaceEnd();
        _selection.AddChild(new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        if (linked.Count > 0)
        {
            _selection.AddChild(Points([.. linked.Select(static l => l.Position)], Colors.White, 8, 0.97f));
        }

        // Rolling needs the editor game's party and items, so the button is offered only for
        // containers when a game exists.
        _open.Visible = o is ContainerObject && _game is not null;
        // Offered only for camera objects that have a reference point and the Position flag set.
        _lookThrough.Visible = o is CameraObject { RefPoint: not null } camera && (camera.Flags & CameraFlags.Position) != 0;
        _opened.Text = "";
        string out_of_view = Shown(o) ? "" : " It isn't there with these switches.";
        _title.Text = $"{catalog.Describe(o)}\nObject {o.Index} of {marked.Chunk.Map}, in {_set!.Label} {marked.Chunk.Name}.{out_of_view}";
        // Field edits are routed to the object's entry in its map, under the path
        // "objects[index].field". An id can be opened if the catalog finds it or it is a voxel id.
        _fields.Show(json, field => catalog.Plugins.Setters(marked.Chunk.Map, $"objects[{o.Index}].{field}"), id => catalog.Find(id) is not null || id.Type == "voxel");

        // Off screen: behind the camera, outside the view, or too far away to make out.
        bool out_of_depth = _camera.GlobalPosition.DistanceTo(marked.Position) > 300f;
        // Counted as off screen when behind the camera, outside the container's rectangle once
        // projected, or more than 300 units away.
        bool off_screen = _camera.IsPositionBehind(marked.Position)
            || !new Rect2(Vector2.Zero, _container.Size).HasPoint(_camera.UnprojectPosition(marked.Position))
            || out_of_depth;
        if (framing == Framing.Always || (framing == Framing.OutOfView && off_screen))
        {
            _orbit.Pitch = -0.6f;
            // For example, a radius of 20 frames at 30. A radius of 0 gives the 8 minimum, and
            // anything above 40 gives 60.
            _orbit.Frame(_camera, marked.Position, Mathf.Clamp(o.Radius * 1.5f, 8f, 60f));
        }
    }

    /// <summary>
    /// Puts the view at the selected camera object's reference point, aimed at the middle of the
    /// trigger triangles that name it at the player's height, or else at the camera object itself.
    /// </summary>
    public void LookThrough()
    {
        // The reference point must name a loaded map object; otherwise there is nowhere to put the
        // eye.
        if (_selected?.Object is not CameraObject { RefPoint: { } point } camera
            || _objects.FirstOrDefault(m => m.Id == point) is not { } eye)
        {
            return;
        }

        Vector3 poi;
        if (_collisionLayer.TriggerCentre(_selected.Chunk, camera.Index) is { } centre)
        {
            // 1.55 units above the trigger centre stands for the player's height.
            poi = centre + new Vector3(0, 1.55f, 0);
        }
        else
        {
            poi = _selected.Position;
        }

        Vector3 direction = eye.Position - poi;
        // An eye sitting on the aim point gives no direction, so the view is left as it is.
        if (direction.LengthSquared() < 1e-6f)
        {
            return;
        }

        _orbit.Target = poi;
        _orbit.Distance = direction.Length();
        direction /= _orbit.Distance;

        // The pitch and yaw are taken from the unit vector pointing from the aim point to the eye.
        // For example, an eye at the aim point plus (0, 3, 4) gives a distance of 5, a pitch of
        // asin(-0.6), about -0.64, and a yaw of 0.
        _orbit.Pitch = Mathf.Asin(Mathf.Clamp(-direction.Y, -1f, 1f));
        _orbit.Yaw = Mathf.Atan2(direction.X, direction.Z);
        _orbit.Apply(_camera);
    }

    /// <summary>The loot window's panel, or null when it isn't up.</summary>
    public BarterWindowPanel? LootWindow => _lootWindow is { } w && GodotObject.IsInstanceValid(w)
        ? w.GetChildren().OfType<ScrollContainer>().FirstOrDefault()?.GetChildren().OfType<BarterWindowPanel>().FirstOrDefault()
        : null;

    /// <summary>Rolls the selected container's contents and shows them in the loot window.</summary>
    public void Roll()
    {
        if (_selected?.Object is not ContainerObject container
            || _game is null
            || _catalog is null)
        {
            return;
        }

        // Herbs, spices and gems yield a reagent sized by the party's harvest share and no gold.
        // Every other kind rolls its contents through the catalog's loot records.
        DRADALIA.Core.Items.Container box = new(container);
        (ItemPile loot, int gold) = container.Kind switch
        {
            ContainerKind.Herb or ContainerKind.Spice or ContainerKind.Gem =>
                (box.Reagent(Containers.HarvestShare(_game.Game.Party, _random), _game.Game.Items), 0),
            _ => box.Contents(_game.Game.Items, id => _catalog.Plugins.Get<LootRecord>(id), _random),
        };

        // Gold is added to the editor game's party in this branch; the loot window below is handed
        // the gold instead.
        if (loot.Stacks.Count == 0)
        {
            // Gold alone opens no window: it goes to the party.
            _game!.Game.Party.Gold += (uint)gold;
            _opened.Text = gold > 0 ? $"It held {gold:N0} gold alone, which is the party's now." : "It held nothing.";
            return;
        }

        _opened.Text = "";
        // Only one loot window is kept; an earlier one still open is freed first.
        if (_lootWindow is { } old && GodotObject.IsInstanceValid(old))
        {
            old.QueueFree();
        }

        // Transient, so it stays tied to the editor window. Closing it frees it, after which
        // LootWindow returns null.
        _lootWindow = new Window { Title = "Loot: " + _catalog.Describe(container), Size = new Vector2I(720, 720), Transient = true };
        _lootWindow.CloseRequested += _lootWindow.QueueFree;
        ScrollContainer scroll = new();
        scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Built as a ScrollContainer holding the panel, which is the shape LootWindow searches
        // for.
        BarterWindowPanel panel = BarterWindowPanel.ForLoot(_catalog.Plugins, _game, loot, gold, _catalog.Describe(container));
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(panel);
        _lootWindow.AddChild(scroll);
        AddChild(_lootWindow);
        _lootWindow.PopupCentered();
    }

    /// <summary>
    /// Walks the JSON depth first, through every object property and array item, and yields each
    /// string that parses as a RecordId.
    /// </summary>
    private static IEnumerable<RecordId> Links(JsonNode? node) => node switch
    {
        JsonObject o => o.SelectMany(p => Links(p.Value)),
        JsonArray a => a.SelectMany(Links),
        JsonValue v when v.TryGetValue(out string? text) && RecordId.TryParse(text, out RecordId id) => [id],
        _ => [],
    };
}
