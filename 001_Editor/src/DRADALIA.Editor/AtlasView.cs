/*
 * Builds a Godot panel that shows, for one record or for every object of a map, the flag uses and
 * script starts that the QuestIndex reports, both as a list and as a graph. Show stores the
 * catalog, the index and the open callback, works out the keys the view is about, then fills the
 * list with ListUses and the graph with DrawGraph. DrawGraph walks upstream and downstream edges
 * one step at a time up to the chosen depth and places each record in a column by its signed
 * distance from the start. Changing the direction, the depth or the engine checkbox redraws only
 * the graph. Activating a list row or pressing a graph node's button hands a record id to the open
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using FlagKey = DRADALIA.Plugins.RecordId;
using RecordKey = DRADALIA.Plugins.RecordId;

namespace DRADALIA.Editor;

/// <summary>One flag's place in the quest, as records and not as bits.</summary>
/// <remarks>
/// <para>
/// The list answers "what reads this and what sets it". The graph answers the question
/// that falls out of a running dump, which is "what is this wired *from*, five links away".
/// </para>
/// <para>
/// They are built from the same <see cref="QuestIndex"/>, so they say the same thing.
/// </para>
/// </remarks>
public partial class AtlasView : VBoxContainer
{
    /// <summary>
    /// The number of rows ListUses added through Row. The placeholder row for an empty list is not
    /// counted.
    /// </summary>
    public int Count { get; private set; }

    /// <summary>The graph stops here. A flag with a hundred readers is a map with no map in it.</summary>
    private const int NodeLimit = 160;

    /// <summary>
    /// Column x is column times 370, so a record two steps upstream sits at x = -740. Each node in
    /// a column sits 126 below the one before, because the vertical step is ColumnGap plus RowGap.
    /// </summary>
    private const float NodeWidth = 260;
    private const float ColumnGap = 110;
    private const float RowGap = 16;

    private readonly Tree _uses;
    private readonly OptionButton _direction;
    private readonly SpinBox _depth;
    private readonly CheckBox _hideEngine;
    private readonly Label _info;
    private readonly GraphEdit _graph;
    /// <summary>
    /// The node drawn for each key in the current graph. Its count also names new nodes "r0", "r1"
    /// and so on, and edges find their ends here.
    /// </summary>
    private readonly Dictionary<FlagKey, GraphNode> _nodes = new Dictionary<FlagKey, GraphNode>();

    /// <summary>
    /// These stay unset until Show runs, which is why DrawGraph checks for null before doing
    /// anything.
    /// </summary>
    private PluginCatalog _catalog = null!;
    private QuestIndex _index = null!;
    private Action<RecordKey>? _open;
    /// <summary>
    /// Either the one id passed to Show or the voxel ids of a map's objects. They form column 0 of
    /// the graph and are drawn selected.
    /// </summary>
    private IReadOnlyList<FlagKey> _keys = Array.Empty<FlagKey>();

    /// <summary>The flags used by the state flags records.</summary>
    private HashSet<FlagKey> _engine = new HashSet<FlagKey>();

    public AtlasView()
    {
        _uses = new Tree
        {
            Columns = 4,
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Row,
            ColumnTitlesVisible = true,
            CustomMinimumSize = new Vector2(0, 200),
        };
        _direction = new OptionButton { TooltipText = "Which way to follow the edges" };
        _depth = new SpinBox { MinValue = 1, MaxValue = 8, Value = 2, TooltipText = "How many steps to follow" };
        _hideEngine = new CheckBox
        {
            Text = "Hide engine flags",
            ButtonPressed = true,
            TooltipText = "Leave out the flags the engine writes its state into, such as the time of day.",
        };
        _info = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalAlignment = HorizontalAlignment.Right };
        _graph = new GraphEdit
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MinimapEnabled = true,
            ShowGrid = false,
            ZoomMin = 0.1f,
        };

        AddThemeConstantOverride("separation", 6);

        // Only the Summary column expands. The other three keep the minimum widths set below.
        string[] titles = ["Does", "Record", "Where", "Summary"];
        for (var i = 0; i < titles.Length; i++)
        {
            _uses.SetColumnTitle(i, titles[i]);
            _uses.SetColumnClipContent(i, true);
            _uses.SetColumnExpand(i, i == 3);
        }
        _uses.SetColumnCustomMinimumWidth(0, 190);
        _uses.SetColumnCustomMinimumWidth(1, 190);
        _uses.SetColumnCustomMinimumWidth(2, 90);
        _uses.ItemActivated += ListActivated;
        AddChild(_uses);

        var controls = new HBoxContainer();
        _direction.AddItem("Upstream: what leads to it", 0);
        _direction.AddItem("Downstream: what it leads to", 1);
        _direction.AddItem("Both", 2);
        // The item ids 0, 1 and 2 match the switch in DrawGraph, and 2 walks both ways.
        _direction.Selected = 2;
        // These handlers only redraw the graph, because the list does not depend on direction,
        // depth or hiding.
        _direction.ItemSelected += i => DrawGraph();
        _depth.ValueChanged += _ => DrawGraph();
        _hideEngine.Toggled += _ => DrawGraph();
        controls.AddChild(_direction);
        controls.AddChild(new Label { Text = "Steps" });
        controls.AddChild(_depth);
        controls.AddChild(_hideEngine);
        controls.AddChild(_info);
        AddChild(controls);
        AddChild(_graph);
        GraphMenu.MoveToBottom(_graph);
    }

    public void Show(PluginCatalog catalog, QuestIndex index, RecordKey id, Action<RecordKey> open)
    {
        _catalog = catalog;
        _index = index;
        _open = open;
        // Every flag used by any stateflags record. DrawGraph leaves these out while the checkbox
        // is pressed.
        _engine = new HashSet<FlagKey>(
            catalog.Plugins.All<StateFlagsRecord>("stateflags").SelectMany(s => index.UsesBy(s.Id)).Select(u => u.Flag));

        // A map is a picture of objects, and what matters is which flags they touch, not where
        // the objects are. So a map opens onto the union of its objects' uses.
        _keys = id.Type == "map" && catalog.Plugins.TryGet<MapRecord>(id) is { } map
            ? map.Objects.Select(o => RecordId.Parse($"{id.Namespace}:voxel/{id.Key}/{o.Index}")).ToList()
            : [id];

        // Both steps read the _keys and _index set above, so they must come after those
        // assignments.
        ListUses();
        DrawGraph();
    }

    private void ListUses()
    {
        _uses.Clear();
        var root = _uses.CreateItem();
        Count = 0;

        foreach (var key in _keys)
        {
            // UsesOf lists who reads or sets this key, so the Record column shows the user. UsesBy
            // lists what this key reads or sets, so the Record column shows the flag.
            foreach (var use in _index.UsesOf(key))
            {
                Row(root, Does(use, flagFirst: true), use.By, use);
            }

            foreach (var use in _index.UsesBy(key))
            {
                // For a single key, of is null and Where shows only a node number. For a map's
                // objects, the key is passed so that Where names the object when the use has no
                // node.
                Row(root, Does(use, flagFirst: false), use.Flag, use, _keys.Count == 1 && key == _keys[0] ? null : key);
            }

            foreach (var start in _index.StartersOf(key))
            {
                // A start with no node position reads as starting the script. A start with a
                // position reads as taking lines from that node.
                Row(root, start.At is null ? "started by" : "lines taken by", start.By, start.At);
            }

            foreach (var start in _index.StartedBy(key))
            {
                Row(root, start.At is null ? "starts" : "takes lines from", start.Script,
                    start.At, _keys.Count == 1 && key == _keys[0] ? null : key);
            }
        }

        if (Count == 0)
        {
            // The placeholder row is written straight to the Summary column and does not go
            // through Row, so Count stays 0.
            _uses.CreateItem(root).SetText(3, "Nothing here reads or sets a flag.");
        }
    }

    /// <summary>
    /// Forwards the use's node position as the row's place.
    /// </summary>
    private void Row(TreeItem root, string does, FlagKey other, FlagUse use,
        RecordKey? of = null) => Row(root, does, other, use.At, of);

    private void Row(TreeItem root, string does, FlagKey other, int? at, RecordKey? of = null)
    {
        var item = _uses.CreateItem(root);
        item.SetText(0, does);
        item.SetText(1, other.ToString());
        // The id text is kept as metadata so that ListActivated can parse it back into a record
        // id.
        item.SetMetadata(1, other.ToString());
        item.SetTooltipText(1, other.ToString());
        // Where shows "node 3" for at = 3. With no node it falls back to the owning object's key,
        // and with neither it is left blank.
        item.SetText(2, at is { } a ? $"node {a}" : of is { } o ? o.Key : "");
        // Voxel objects are described through the catalog's Describe. Any other record uses its
        // found summary, or an empty string.
        var summary = other.Type == "voxel" ? Summary(other) : _catalog.Find(other)?.Summary ?? "";
        item.SetText(3, summary);
        item.SetTooltipText(3, summary);
        Count++;
    }

    private static string Does(FlagUse use, bool flagFirst)
    {
        // The verb comes from the access and the noun from the role, and flagFirst picks which
        // side the sentence is told from. For example, a Set with ScriptOp gives "set by (an op)"
        // from the flag's side and "sets (an op)" from the user's side. Roles not listed fall back
        // to the enum name.
        var verb = use.Access == FlagAccess.Set ? flagFirst ? "set by" : "sets"
            : use.Access == FlagAccess.Clear ? flagFirst ? "cleared by" : "clears"
            : flagFirst ? "read by" : "reads";
        var noun = use.Role switch
        {
            FlagRole.ScriptOp => use.Access == FlagAccess.Read ? "a check" : "an op",
            FlagRole.ScriptDone => "the end",
            FlagRole.ScriptBattle => "winning the battle",
            FlagRole.ItemGiven => "giving a key item",
            FlagRole.ItemTaken => "taking a key item",
            FlagRole.KeyItem => "the key item, gained",
            FlagRole.MemberAdded => "a member joining",
            FlagRole.MemberRemoved => "a member leaving",
            FlagRole.Member => "the member, joining, leaving or dying",
            FlagRole.DerivedInput => "a formula",
            FlagRole.JournalAdds => "the entry it adds",
            FlagRole.JournalListed => "the journal's list",
            FlagRole.ObjectVisible => use.Inverted ? "a gate, while clear" : "a gate",
            FlagRole.ObjectEnabled => use.Inverted ? "whether it works, while clear" : "whether it works",
            FlagRole.ObjectUsed => "using it",
            FlagRole.PartyBeaten => use.Access == FlagAccess.Read ? "the party's gone while set" : "beating the party",
            FlagRole.PartyTalkedTo => "talking to it",
            FlagRole.PartyFought => "winning its dialogue's battle",
            FlagRole.ContainerOpened => use.Access == FlagAccess.Read ? "empty while set" : "opening it",
            FlagRole.ContainerExploded => use.Access == FlagAccess.Read ? "destroyed while set" : "its trap going off",
            FlagRole.DoorLocked => "unlocked while set",
            FlagRole.DoorUnlocked => "picking its lock",
            FlagRole.TrapArmed => "disarmed while set",
            FlagRole.TrapDisarmed => "disarming it",
            FlagRole.SecretFound => use.Access == FlagAccess.Read ? "a secret door, found while set" : "finding the secret door",
            FlagRole.TriggerSets => "a trigger",
            FlagRole.Engine => "the engine",
            FlagRole.ChunkEntered => "entering a chunk in the region",
            _ => use.Role.ToString()
        };
        return verb + " (" + noun + ")";
    }

    private void DrawGraph()
    {
        // The controls can fire before Show has run.
        if (_index is null || _catalog is null)
        {
            return;
        }

        // Old connections are cleared first, then the old nodes are removed and freed. _nodes is
        // emptied last so that new names start again at "r0".
        _graph.ClearConnections();
        foreach (var node in _nodes.Values)
        {
            _graph.RemoveChild(node);
            node.QueueFree();
        }
        _nodes.Clear();

        // Maps each key to its signed column and also serves as the visited set. A key reached
        // both ways keeps the column of the first walk, and the upstream walk runs first.
        var columns = _keys.ToDictionary(k => k, _ => 0);
        var edges = new HashSet<QuestEdge>();
        int[] directions = _direction.Selected switch { 0 => [-1], 1 => [1], _ => [-1, 1] };
        foreach (var direction in directions)
        {
            var frontier = _keys.ToList();
            // The walk stops at the chosen depth, on an empty frontier, or at the node limit. Keys
            // already seen are not added to the frontier again, so cycles end.
            for (var depth = 1; depth <= (int)_depth.Value && frontier.Count > 0 && columns.Count < NodeLimit; depth++)
            {
                var next = new List<FlagKey>();
                foreach (var key in frontier)
                {
                    var on = direction < 0 ? _index.Upstream(key) : _index.Downstream(key);
                    foreach (var edge in on)
                    {
                        // The far end of the edge, as seen from the direction of the walk.
                        var here = direction < 0 ? edge.From : edge.To;
                        // A hidden record's edge is dropped as well, so records beyond it are not
                        // reached through it.
                        if (_hideEngine.ButtonPressed && (_engine.Contains(here) || here.Type == "stateflags"))
                        {
                            continue;
                        }

                        // An edge from a dump can name six thousand records. The graph stops at
                        // the limit rather than becoming the thing that decides whether the
                        // editor opens.
                        if (!columns.ContainsKey(here))
                        {
                            if (columns.Count >= NodeLimit)
                            {
                                continue;
                            }
                            // For example, two steps downstream gives column 2, and two steps
                            // upstream gives column -2.
                            columns[here] = direction * depth;
                            next.Add(here);
                        }
                        // The edge is kept even when its far end was already placed, so links
                        // between drawn records still show. An edge skipped at the limit is not
                        // kept.
                        edges.Add(edge);
                    }
                }
                frontier = next;
            }
        }

        var rows = new Dictionary<int, float>();
        // Going in column order creates the nodes from left to right.
        foreach (var (key, column) in columns.OrderBy(c => c.Value))
        {
            var node = GraphNodeFor(key);
            // Each column starts at y = 0.
            var y = rows.GetValueOrDefault(column);
            node.PositionOffset = new Vector2(column * (NodeWidth + ColumnGap), y);
            rows[column] = y + ColumnGap + RowGap;
            _nodes[key] = node;
            _graph.AddChild(node);
        }
        foreach (var edge in edges)
        {
            if (_nodes.ContainsKey(edge.From) && _nodes.ContainsKey(edge.To))
            {
                // Connects output port 0 to input port 0, the only ports SetSlot opens.
                _graph.ConnectNode(_nodes[edge.From].Name, 0, _nodes[edge.To].Name, 0);
            }
        }

        _info.Text = $"{_nodes.Count} records{(columns.Count >= NodeLimit ? $" (the limit, {NodeLimit})" : "")}";
        // Deferred, because Center reads the node size and the graph size.
        Callable.From(Center).CallDeferred();
    }

    private GraphNode GraphNodeFor(FlagKey key)
    {
        var selected = _keys.Contains(key);
        // A flag with a Formula gets the purple colour, and a flag without one gets amber.
        Color colour = key.Type switch
        {
            "flag" => _catalog.Plugins.TryGet<FlagRecord>(key)?.Formula is null
                ? new Color(0.88f, 0.69f, 0.29f)
                : new Color(0.77f, 0.54f, 0.94f),
            "dialogue" => new Color(0.44f, 0.66f, 1f),
            "voxel" => new Color(0.49f, 0.81f, 0.54f),
            "journal" => new Color(0.9f, 0.9f, 0.9f),
            _ => new Color(0.6f, 0.62f, 0.67f),
        };

        var node = new GraphNode
        {
            Name = "r" + _nodes.Count.ToString(CultureInfo.InvariantCulture),
            Title = Title(key),
            Selected = selected,
            TooltipText = key.ToString(),
        };
        // The same box is used for the normal and the selected title bar, so the start keys are
        // marked only by their bright colour.
        var frame = new StyleBoxFlat
        {
            BgColor = selected ? colour : colour.Darkened(0.55f),
            ContentMarginLeft = 8,
            ContentMarginTop = 4,
            ContentMarginBottom = 4,
        };
        node.AddThemeStyleboxOverride("titlebar", frame);
        node.AddThemeStyleboxOverride("titlebar_selected", frame);

        var button = new Button
        {
            Text = PluginCatalog.Truncate(Summary(key), 90),
            TooltipText = $"Open {key}",
            Flat = true,
            Alignment = HorizontalAlignment.Left,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(NodeWidth, 0),
        };
        button.Pressed += () => _open?.Invoke(key);
        node.AddChild(button);

        // Opens one input port and one output port in the node's colour at slot 0.
        node.SetSlot(0, true, 0, colour, true, 0, colour);
        return node;
    }

    private string Title(FlagKey key) => key.Type switch
    {
        "flag" => "Flag " + key.Key,
        "dialogue" => "Script " + key.Key,
        "voxel" => "Object " + key.Key,
        "journal" => "Journal " + key.Key,
        _ => key.ToString(),
    };

    /// <summary>
    /// Voxel objects are described through the catalog's Describe. Other records use their
    /// non-empty summary, otherwise "Plain flag" for flags, otherwise the id text.
    /// </summary>
    private string Summary(FlagKey key) => key.Type switch
    {
        "voxel" => _catalog.Describe(key),
        _ => _catalog.Find(key)?.Summary is { Length: > 0 } summary ? summary
            : key.Type == "flag" ? "Plain flag" : key.ToString(),
    };

    private void Center()
    {
        // Only the first key is centred. The graph must already have a width, or the offset would
        // be meaningless.
        if (_keys.Count > 0 && _nodes.TryGetValue(_keys[0], out var node) && _graph.Size.X > 0)
        {
            // Puts the node's centre at the middle of the view. With a centre of (130, 20), zoom 1
            // and a size of (800, 600), the offset becomes (-270, -280).
            _graph.ScrollOffset = (node.PositionOffset + node.Size / 2) * _graph.Zoom - _graph.Size / 2;
        }
    }

    private void ListActivated()
    {
        // Reads the id text that Row stored in the metadata of column 1.
        var text = _uses.GetSelected()?.GetMetadata(1).AsString();
        if (text is not null && RecordKey.TryParse(text, out var id))
        {
            _open?.Invoke(id);
        }
    }
}
