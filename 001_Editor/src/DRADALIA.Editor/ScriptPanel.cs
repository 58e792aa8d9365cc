using System.Globalization;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using DialogueRecord = DRADALIA.Plugins.Records.DialogueRecord;

namespace DRADALIA.Editor;

/// A dialogue script as a graph of cards, beside a player that runs <see cref="ScriptRunner"/> against
/// the editor's game and shows the page it reaches, with its choices as buttons.
public partial class ScriptPanel : VBoxContainer
{
    private const float NodeWidth = 300;
    private const float ColumnGap = 70;
    private const float RowGap = 28;
    private static readonly Color Dim = new(0.65f, 0.65f, 0.65f);

    private static readonly StyleBoxFlat Plain = new() { BgColor = Colors.Transparent, ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 2, ContentMarginBottom = 2 };
    private static readonly StyleBoxFlat Current = new() { BgColor = new Color(0.42f, 0.66f, 1f, 0.2f), ContentMarginLeft = 4, ContentMarginRight = 4, ContentMarginTop = 2, ContentMarginBottom = 2, CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 };
    private static readonly string[] Skills = ["Alchemist", "Diplomat", "Healer", "Loremaster", "Mechanic", "Merchant", "Ranger", "Stealth", "Thief", "Troubadour", "Warrior", "Wizard"];

    private readonly PluginCatalog _catalog;
    private readonly EditorGame? _game;
    private readonly DialogueRecord _script;
    private readonly Action<RecordId> _open;
    private readonly EditorWorld? _world;
    private readonly CharacterRules _rules;
    private readonly ItemCatalog _items;
    private readonly GraphEdit _graph = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, MinimapEnabled = true, ShowGrid = false, ZoomMin = 0.1f, RightDisconnects = false };
    private readonly Dictionary<int, GraphNode> _nodes = [];
    private readonly Dictionary<int, PanelContainer> _sections = [];
    private readonly List<List<int>> _cards = [];
    private readonly Label _status = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly VBoxContainer _page = new();
    private readonly VBoxContainer _answers = new();
    private readonly ItemList _log = new() { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 160) };
    private readonly Label _party = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly Dictionary<RecordId, CheckBox> _members = [];
    private readonly Dictionary<RecordId, CheckBox> _held = [];
    private SpinBox? _gold;
    /// The screen the script's pages are shown on, in the game's conversation box.
    private readonly UiScreen _screen = new() { CustomMinimumSize = new Vector2(320, 240), Backdrop = new Color(0.22f, 0.25f, 0.3f) };
    private readonly ConversationBoxView? _conversation;
    /// The page on screen.
    private ScriptPage? _shown;
    private UiScreenOptions? _screenOptions;
    private ScriptRunner? _runner;
    private bool[]? _before;
    /// Whether the cards have been arranged; the graph is hidden until then.
    private bool _arranged;

    public ScriptPanel(PluginCatalog catalog, EditorGame? game, CharacterRules rules, ItemCatalog items, DialogueRecord script, Action<RecordId> open)
    {
        _catalog = catalog;
        _game = game;
        _rules = rules;
        _items = items;
        _script = script;
        _open = open;
        _world = game is null ? null : new EditorWorld(game, Log, NameOf);
        AddThemeConstantOverride("separation", 6);
        // The conversation box is built only when the plugins hold font 0. Without it, the player
        // shows no screen and the Continue button uses the runner alone.
        if (catalog.Plugins.Contains(RecordId.Decimal("font", 0)))
        {
            _screen.Canvas.AddChild(_conversation = new ConversationBoxView(catalog.Plugins) { Visible = false });
        }
        AddChild(Header());
        var split = new HSplitContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        split.AddChild(_graph);
        GraphMenu.MoveToBottom(_graph);
        split.AddChild(Player());
        AddChild(split);
        BuildGraph();
    }

    /// Plays the script from the start, pressing up to <paramref name="moves"/> times: a wait is let
    /// through, a choice takes the first option, and anything else is continued.
    public void Play(int moves)
    {
        Restart();
        // The loop stops early once the run has ended, or if no run could start.
        for (var i = 0; i < moves && _runner is { Status: not ScriptStatus.Ended }; i++)
        {
            var runner = _runner;
            if (runner.Status == ScriptStatus.Waiting)
            {
                // A timer wait is stepped by int.MaxValue ticks so that it passes in one move. Any
                // other wait is resumed.
                Act(runner.Wait == ScriptWait.Timer ? () => runner.Step(int.MaxValue) : runner.Resume);
                continue;
            }

            // The dialogue box says whether a press picks a choice or continues.
            Act(DialogueBox.PicksChoice(runner) ? () => runner.Choose(0) : runner.Continue);
        }
    }

    /// The script's mode, number and size, what happens when it ends, and the flags and actors it
    /// names, each a link.
    private HFlowContainer Header()
    {
        var header = new HFlowContainer();
        header.AddThemeConstantOverride("h_separation", 12);
        var trigger = new List<string> { $"{_script.Mode}, number {_script.Number}, {_script.Nodes.Count} nodes" };
        if (_script.Backdrop is { } backdrop)
        {
            trigger.Add($"backdrop {backdrop}");
        }

        if (_script.Rest)
        {
            trigger.Add("eight hours pass when it ends");
        }

        if (_script.BlankNodes > 0)
        {
            trigger.Add("a blank node, which random lines count");
        }

        header.AddChild(new Label { Text = string.Join(", ", trigger) + "." });
        if (_script.DoneFlag is { } done)
        {
            header.AddChild(Link(done, "Sets when done: "));
        }

        if (_script.BattleFlag is { } battle)
        {
            header.AddChild(Link(battle, "Winning its battle sets: "));
        }

        foreach (var actor in _script.Actors ?? [])
        {
            header.AddChild(Link(actor, "Actor: "));
        }

        return header;
    }

    /// A plain link to a record, named and described from the catalogue: its summary on hover.
    private LinkButton Link(RecordId id, string prefix = "")
    {
        var link = new LinkButton
        {
            Text = prefix + NameOf(id),
            TooltipText = $"{id}\n{_catalog.Find(id)?.Summary}",
            Underline = LinkButton.UnderlineMode.OnHover,
        };
        link.Pressed += () => _open(id);
        return link;
    }

    private string NameOf(RecordId id)
    {
        var summary = _catalog.Find(id)?.Summary;
        return id.Type switch
        {
            "flag" => summary is { Length: > 0 } tip
                ? $"flag {id.Key} ({PluginCatalog.Truncate(tip, 40)})"
                : "flag " + id.Key,
            "dialogue" => "script " + id.Key,
            _ => summary is { Length: > 0 } s ? s : id.Key,
        };
    }

    /// Builds the cards, one sequence of nodes each, and their links. A narration line joins the card
    /// of the line before it when only that line leads to it. The arrangement is deferred until the
    /// cards' sizes settle.
    private void BuildGraph()
    {
        foreach (var lines in Cards(_script.Nodes))
        {
            var first = _script.Nodes[lines[0]];
            var last = _script.Nodes[lines[^1]];
            var card = new GraphNode
            {
                Name = $"n{first.Index}",
                Title = lines.Count == 1 ? $"{first.Index} · {first.Kind}" : $"{first.Index}–{last.Index} · {lines.Count} lines",
            };
            var kind = KindColor(first.Kind);
            // The title bar takes the node's colour, with padding so the letters don't touch the frame.
            card.AddThemeStyleboxOverride("titlebar", new StyleBoxFlat { BgColor = kind.Darkened(0.55f), ContentMarginLeft = 8, ContentMarginTop = 4, ContentMarginBottom = 4 });
            card.AddThemeStyleboxOverride("titlebar_selected", new StyleBoxFlat { BgColor = kind.Darkened(0.1f), ContentMarginLeft = 8, ContentMarginTop = 4, ContentMarginBottom = 4 });
            foreach (var index in lines)
            {
                // Only the last line of a card lists its links, because only that line leads out
                // of the card.
                var section = Section(_script.Nodes[index], lines.Count > 1, index == last.Index);
                card.AddChild(section);
                _sections[index] = section;
                _nodes[index] = card;
            }

            card.SetSlot(0, true, 0, kind, lines.Count == 1, 0, kind);
            if (lines.Count > 1)
            {
                card.SetSlot(lines.Count - 1, false, 0, kind, true, 0, kind);
            }

            _cards.Add(lines);
            _graph.AddChild(card);
        }

        foreach (var lines in _cards)
        {
            foreach (var link in _script.Nodes[lines[^1]].Links ?? [])
            {
                // Connections run from card to card, not from line to line: each card is named by
                // its first node, and port 0 is its only output.
                _graph.ConnectNode(_nodes[lines[0]].Name, 0, _nodes[link].Name, 0);
            }
        }

        // Hidden until the cards are arranged, as they all sit on top of one another until then.
        _graph.Modulate = Colors.Transparent;
        // Deferred so that the panel is in the scene tree when Arrange asks for it and waits on
        // its frames.
        Callable.From(Arrange).CallDeferred();
        // A double-click on a line follows it.
        _graph.GuiInput += FollowConnection;
    }

    /// The nodes grouped into cards: a narration line with one link continues into the next node when
    /// that is a narration line, not the first node, that only it leads to. Chains start from the
    /// nodes that continue no other, then from any left over.
    private static List<List<int>> Cards(IReadOnlyList<DialogueNode> nodes)
    {
        // Counts the links into each node, with a repeated link counted each time. A node counts
        // as continued only when exactly one link reaches it.
        var into = new int[nodes.Count];
        foreach (var target in nodes.SelectMany(n => n.Links ?? []))
        {
            into[target]++;
        }

        var seen = new bool[nodes.Count];
        var cards = new List<List<int>>();
        // Non-continuing nodes are tried first, so chains start at their heads. The second pass
        // over every node picks up loops made only of continuing lines, which otherwise would have
        // no start.
        foreach (var start in nodes.Where(n => !Continues(n.Index)).Concat(nodes).Select(n => n.Index))
        {
            if (seen[start])
            {
                continue;
            }

            var chain = new List<int>();
            int? index = start;
            while (index is { } i && !seen[i])
            {
                seen[i] = true;
                chain.Add(i);
                index = Next(i);
            }

            cards.Add(chain);
        }

        static bool Plain(DialogueNode node) => node is { Kind: DialogueNodeKind.Line, Links.Count: 1 };

        // Node 0 never continues another node, so the script's first node always heads its own
        // card.
        bool Continues(int index) => index != 0 && nodes[index].Kind == DialogueNodeKind.Line
            && into[index] == 1 && nodes.Any(n => Plain(n) && n.Links![0] == index);

        int? Next(int index) => Plain(nodes[index]) && Continues(nodes[index].Links![0]) ? nodes[index].Links![0] : null;
        return cards;
    }

    /// One node's window: its number on a card of several, its text, its ops, and where it goes next.
    private PanelContainer Section(DialogueNode node, bool numbered, bool withLinks)
    {
        var section = new PanelContainer { TooltipText = node.Text };
        section.AddThemeStyleboxOverride("panel", Plain);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(NodeWidth, 0) };
        section.AddChild(box);
        if (numbered)
        {
            box.AddChild(Dimmed(node.Index.ToString(CultureInfo.InvariantCulture), true));
        }

        if (node.Text.Length > 0)
        {
            box.AddChild(new Label { Text = PluginCatalog.Truncate(Display(node.Text), 240), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(NodeWidth, 0) });
        }

        foreach (var op in node.Ops ?? [])
        {
            box.AddChild(OpRow(op));
        }

        if (LinkText(node, withLinks) is { } links)
        {
            box.AddChild(Dimmed(links, true));
        }

        return section;
    }

    /// One op: its command, then the record it names as a link or its value, a skill check's as the
    /// skill's name.
    private Control OpRow(DialogueOp op)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = op.Command.ToString() });
        if (op.Target is { } target)
        {
            row.AddChild(Link(target));
        }
        else if (op.Value is { } value)
        {
            row.AddChild(Dimmed(op.Command == DialogueCommand.CheckSkill && value < Skills.Length ? Skills[value] : value.ToString(CultureInfo.InvariantCulture), false));
        }

        return row;
    }

    /// What a node leads to: the range that selects it, a branch's two ways, its links, or what a line
    /// without any does.
    private static string? LinkText(DialogueNode node, bool withLinks)
    {
        var links = node.Links ?? [];
        // Ranges read "3–5", "3" when Min equals Max, or "3+" when there is no Max.
        var offered = node.Selects is { } range
            ? $"selected by {range.Min}{(range.Max is { } max ? max == range.Min ? "" : $"–{max}" : "+")}. "
            : "";
        var leads = !withLinks ? ""
            : node.Kind switch
            {
                DialogueNodeKind.If when links.Count == 2 => $"1 → {links[0]}, else → {links[1]}",
                _ when links.Count > 0 => "→ " + string.Join(", ", links),
                DialogueNodeKind.Line => "No link: back to the last menu.",
                _ => "",
            };
        // Null when there is neither a range nor a way on, so the section shows no links line.
        return offered.Length + leads.Length > 0 ? (offered + leads).TrimEnd() : null;
    }

    private static Color KindColor(DialogueNodeKind kind) => kind switch
    {
        DialogueNodeKind.If => new Color(0.88f, 0.69f, 0.29f),
        DialogueNodeKind.Case => new Color(0.93f, 0.5f, 0.25f),
        DialogueNodeKind.Menu => new Color(0.42f, 0.66f, 1f),
        _ => new Color(0.6f, 0.62f, 0.67f),
    };

    private static Label Dimmed(string text, bool wrap = true)
    {
        var label = wrap
            ? new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(NodeWidth, 0) }
            : new Label { Text = text };
        label.AddThemeColorOverride("font_color", Dim);
        return label;
    }

    /// Lays the cards out as a tree from the first node, once their sizes have settled: each card's
    /// children in the next column, stacked so no two subtrees overlap, and the cards nothing reaches
    /// in a row below. Then the graph is shown and the current node focused.
    private async void Arrange()
    {
        var height = -1f;
        for (var frame = 0; frame < 10; frame++)
        {
            foreach (var lines in _cards)
            {
                // Resetting the size makes each card shrink to its current minimum, so the next
                // frame reports its real height.
                _nodes[lines[0]].Size = Vector2.Zero;
            }

            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            var total = _cards.Sum(lines => _nodes[lines[0]].Size.Y);
            // The layout is taken as settled once the total height is unchanged from the frame
            // before and the graph has a width. After 10 frames it goes ahead regardless.
            if (total == height && _graph.Size.X > 0)
            {
                break;
            }

            height = total;
        }

        var heads = _cards.ToDictionary(lines => _nodes[lines[0]]);
        var children = heads.Keys.ToDictionary(card => card, _ => new List<GraphNode>());
        var reached = new HashSet<GraphNode>();
        // A depth-first walk from node 0. A card reached by a second path is not added as a child
        // again, so the links form a tree and each card is placed once.
        Reach(_nodes[0]);
        var offsets = new Dictionary<GraphNode, float>();
        // Besides giving the tree's lowest point, Extents fills offsets, which Place reads. It
        // must therefore run before Place.
        var looseRow = Extents(_nodes[0]).Max(extent => extent.Bottom) + RowGap;
        var columns = new Dictionary<GraphNode, int>();
        Place(_nodes[0], 0, 0);
        var lefts = new List<float> { 0 };
        // Each column is as wide as its widest card. Tree columns run from 0 without gaps, so
        // lefts holds an entry for every column.
        foreach (var width in columns.GroupBy(c => c.Value).OrderBy(g => g.Key).Select(g => g.Max(c => c.Key.Size.X)))
        {
            lefts.Add(lefts[^1] + width + ColumnGap);
        }

        foreach (var (card, column) in columns)
        {
            var offset = card.PositionOffset;
            offset.X = lefts[column];
            card.PositionOffset = offset;
        }

        var left = 0f;
        foreach (var card in heads.Keys.Where(c => !reached.Contains(c)))
        {
            card.PositionOffset = new Vector2(left, looseRow);
            left += card.Size.X + ColumnGap;
        }

        // One more frame passes before the graph is shown, so the new positions are applied while
        // it is still transparent.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        _graph.Modulate = Colors.White;
        _arranged = true;
        Focus(_runner?.Page?.Line.Node ?? 0);

        void Reach(GraphNode card)
        {
            reached.Add(card);
            var lines = heads[card];
            foreach (var link in _script.Nodes[lines[^1]].Links ?? [])
            {
                if (reached.Add(_nodes[link]))
                {
                    children[card].Add(_nodes[link]);
                    Reach(_nodes[link]);
                }
            }
        }

        // The top and bottom of a card's subtree in each column from its own, the children shifted
        // down until they clear what is already there, the first one level with its port.
        List<(float Top, float Bottom)> Extents(GraphNode card)
        {
            var extents = new List<(float Top, float Bottom)> { (0, card.Size.Y) };
            var first = true;
            foreach (var child in children[card])
            {
                var below = Extents(child);
                // Only the first child is lined up with its parent's output port, and never moved
                // upward.
                var shift = first ? Math.Max(0f, card.GetOutputPortPosition(0).Y - child.GetInputPortPosition(0).Y) : 0f;
                // Column i of the child's subtree lies in column i + 1 of the parent's. The shift
                // must clear what is already there by RowGap. For example, an existing bottom of
                // 200 and a child top of 0 give a shift of at least 228.
                for (var i = 0; i < below.Count && i + 1 < extents.Count; i++)
                {
                    shift = Math.Max(shift, extents[i + 1].Bottom + RowGap - below[i].Top);
                }

                for (var i = 0; i < below.Count; i++)
                {
                    var childTop = below[i].Top + shift;
                    var childBottom = below[i].Bottom + shift;
                    if (i + 1 < extents.Count)
                    {
                        extents[i + 1] = (Math.Min(extents[i + 1].Top, childTop), Math.Max(extents[i + 1].Bottom, childBottom));
                    }
                    else
                    {
                        extents.Add((childTop, childBottom));
                    }
                }

                // The offset is relative to the parent's top. Place adds the offsets down the
                // tree.
                offsets[child] = shift;
                first = false;
            }

            return extents;
        }

        void Place(GraphNode card, int column, float top)
        {
            card.PositionOffset = new Vector2(0, top);
            columns[card] = column;
            foreach (var child in children[card])
            {
                Place(child, column + 1, top + offsets[child]);
            }
        }
    }

    /// A double-click on a line glides the view to the card at the line's far end from the click.
    private void FollowConnection(InputEvent input)
    {
        // Only a left-button double-click pressed within 8 pixels of a line counts.
        if (input is not InputEventMouseButton { ButtonIndex: MouseButton.Left, DoubleClick: true, Pressed: true } click
            || _graph.GetClosestConnectionAtPoint(click.Position, 8) is not { Count: > 0 } connection)
        {
            return;
        }

        var a = _graph.GetNode<GraphNode>((string)connection["from_node"]);
        var b = _graph.GetNode<GraphNode>((string)connection["to_node"]);
        // Turns the click from view coordinates into graph coordinates, where PositionOffset is
        // measured.
        var point = (click.Position + _graph.ScrollOffset) / _graph.Zoom;
        (var far, var port) = point.DistanceTo(b.PositionOffset + b.GetInputPortPosition(0))
                              < point.DistanceTo(a.PositionOffset + a.GetOutputPortPosition(0))
            ? (a, a.PositionOffset + a.GetOutputPortPosition(0))
            : (b, b.PositionOffset + b.GetInputPortPosition(0));
        var at = new Vector2(far.PositionOffset.X + far.Size.X / 2, port.Y);
        // A scroll offset puts graph point p at the view's centre when it equals p × zoom − half
        // the view size.
        _graph.CreateTween().TweenProperty(_graph, "scroll_offset", at * _graph.Zoom - _graph.Size / 2, 0.25f)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _graph.AcceptEvent();
    }

    private void Focus(int index)
    {
        foreach (var (i, part) in _sections)
        {
            part.AddThemeStyleboxOverride("panel", i == index ? Current : Plain);
        }

        // Sections are highlighted and cards selected even before the layout is done. Only the
        // scroll waits for Arrange.
        foreach (var card in _nodes.Values.Distinct())
        {
            card.Selected = card == _nodes.GetValueOrDefault(index);
        }

        if (!_arranged || !_nodes.TryGetValue(index, out var node))
        {
            return;
        }

        // The view centres on the card and on the focused section, or on the top of a section taller
        // than the view.
        var zoom = _graph.Zoom;
        var section = _sections[index];
        // A section taller than the view is centred on a view-high slice at its top, so its start
        // stays on screen.
        var at = node.PositionOffset + new Vector2(node.Size.X / 2, section.Position.Y + Mathf.Min(section.Size.Y, _graph.Size.Y / zoom) / 2);
        _graph.ScrollOffset = at * zoom - _graph.Size / 2;
    }

    private Control Player()
    {
        // Play runs the core's runner against the editor's game.
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(380, 0) };
        box.AddThemeConstantOverride("separation", 6);
        var row = new HBoxContainer();
        var play = new Button { Text = "Play", TooltipText = "Run the script from the start with the core's runner, against the editor's game: its flags and party." };
        var skip = new Button { Text = "Skip", TooltipText = "End it, as R + A + Z + B does." };
        play.Pressed += Restart;
        skip.Pressed += () => { if (_runner is { } runner) Act(runner.Skip); };
        row.AddChild(play);
        row.AddChild(skip);
        box.AddChild(row);
        // The screen with its conversation box, and the options that lay it out.
        if (_conversation is not null)
        {
            box.AddChild(_screenOptions = new UiScreenOptions(_screen, "on a wider one the box floats at the bottom centre."));
            box.AddChild(_screen);
        }
        box.AddChild(_status);
        box.AddChild(_page);
        box.AddChild(new HSeparator());
        box.AddChild(Dimmed("What the script checks, answered here:", true));
        var reset = new Button { Text = "Reset party", SizeFlagsVertical = SizeFlags.ShrinkCenter, TooltipText = "Back to the party the game was loaded with: a checkpoint's or a save's, or a new game's Alaron alone." };
        reset.Pressed += () =>
        {
            _game?.ResetParty();
            ShowParty();
            Log("The party is reset");
        };
        var partyRow = new HBoxContainer();
        _party.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        partyRow.AddChild(_party);
        partyRow.AddChild(reset);
        box.AddChild(partyRow);
        // The answers to what the script checks.
        var face = new ScrollContainer { CustomMinimumSize = new Vector2(0, 120), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _answers.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        face.AddChild(_answers);
        box.AddChild(face);
        box.AddChild(new HSeparator());
        box.AddChild(Dimmed("What it did:", true));
        box.AddChild(_log);
        BuildAnswers();
        ShowParty();
        _status.Text = _game is null ? "These plugins are too old for a game, so it can't play." : $"Press Play to run it against {_game.Name}.";
        play.Disabled = _game is null;
        return box;
    }

    /// Sets the play screen's options, where there is a screen.
    public void SetScreen(int? zoom, UiFilter? filter, bool? wide, int? lines) => _screenOptions?.Set(zoom, filter, wide, lines);

    /// Builds the answers from what the ops look at: a check box for each character the script checks
    /// in the party and for each item it checks for, a choice for each skill it checks, and the
    /// party's gold where it checks or takes gold.
    private void BuildAnswers()
    {
        var ops = _script.Nodes.SelectMany(n => n.Ops ?? []).ToList();
        var conditions = ops.Where(o => DialogueCommands.IsCondition(o.Command)).ToList();
        foreach (var member in conditions.Where(o => o.Command == DialogueCommand.CheckMember).Select(o => o.Target).OfType<RecordId>().Distinct())
        {
            var box = new CheckBox { Text = $"{NameOf(member)} is in the party" };
            box.Toggled += on =>
            {
                if (_world is null)
                {
                    return;
                }

                if (on)
                {
                    if (!_world!.Join(member))
                    {
                        // Join folds the rejoin rule in: a member kept away earlier comes back as
                        // they were.
                        Log($"{NameOf(member)} can't join: the party is full, or there's no character record");
                    }
                }
                else
                {
                    // Unticking goes straight to the party, not through the world's RemoveMember,
                    // so it writes no log line.
                    _world.Party.Remove(member);
                }

                // ShowParty sets each box back to the party's real state, so a join that fails
                // leaves its box unticked.
                ShowParty();
            };
            _members[member] = box;
            _answers.AddChild(box);
        }

        foreach (var held in conditions.Where(o => o.Command == DialogueCommand.CheckItem).Select(o => o.Target).OfType<RecordId>().Distinct())
        {
            _answers.AddChild(_held[held] = HeldItem(held));
        }

        foreach (var skill in conditions.Where(o => o.Command == DialogueCommand.CheckSkill).Select(o => o.Value ?? 0).Distinct().Order())
        {
            _answers.AddChild(FixedCheck(skill));
        }

        if (conditions.Any(o => o.Command == DialogueCommand.CheckGold) || ops.Any(o => o.Command == DialogueCommand.TakeGold))
        {
            var gold = new HBoxContainer();
            _gold = new SpinBox { MinValue = 0, MaxValue = 10_000_000, Step = 1 };
            _gold.ValueChanged += v =>
            {
                if (_world is not null)
                {
                    // The spin box keeps the value within 0 to 10,000,000, so it always fits a
                    // uint.
                    _world.Party.Gold = (uint)v;
                }

                ShowParty();
            };
            gold.AddChild(new Label { Text = "Gold", SizeFlagsHorizontal = SizeFlags.ExpandFill });
            gold.AddChild(_gold);
            _answers.AddChild(gold);
        }

        if (_answers.GetChildCount() == 0)
        {
            _answers.AddChild(Dimmed("Nothing but flags and the party."));
        }
    }

    /// A skill check's answer: rolled with the party's skills, or fixed at a step. The choice is kept
    /// on the world.
    private HBoxContainer FixedCheck(int skill)
    {
        var row = new HBoxContainer();
        var choice = new OptionButton { TooltipText = "Roll it with the party's skills, as the original does, or fix the step it gives (0–21)." };
        // Item id −1 stands for rolling. Ids 0 to 21 are the fixed steps themselves, and GetItemId
        // turns the chosen index back into one of them.
        choice.AddItem("Rolled", -1);
        for (var step = 0; step <= 21; step++)
        {
            choice.AddItem($"Fixed at {step}", step);
        }

        choice.ItemSelected += i =>
        {
            if (_world is null)
            {
                return;
            }

            var step = choice.GetItemId((int)i);
            if (step < 0)
            {
                _world.FixedChecks.Remove(skill);
            }
            else
            {
                _world.FixedChecks[skill] = step;
            }
        };
        row.AddChild(new Label { Text = SkillName(skill) + " check", SizeFlagsHorizontal = SizeFlags.ExpandFill });
        row.AddChild(choice);
        return row;
    }

    /// <summary>
    /// The uint cast sends negative numbers to the fallback name along with those past the table's
    /// end.
    /// </summary>
    private static string SkillName(int skill) => (uint)skill < Skills.Length ? Skills[skill] : $"Skill {skill}";

    private void ShowParty()
    {
        if (_world is null)
        {
            _party.Text = "These plugins are too old for a game, so there's no party. Import the ROM again.";
            return;
        }

        var party = _world.Party;
        var sheets = party.Members.Select(m => $"{m.Name} ({m.Level}, {m.Hp}/{m.MaxHp} HP)").ToList();
        // The best and worst of each stat the script's checks read.
        var text = $"The game's party, by level and hit points: {(sheets.Count == 0 ? "no one" : string.Join(", ", sheets))}. {party.Gold:N0} gold.";
        foreach (var skillStat in _script.Nodes.SelectMany(n => n.Ops ?? [])
                     .Where(o => o.Command is DialogueCommand.CheckBestStat or DialogueCommand.CheckWorstStat or DialogueCommand.CheckSpeakerStat).Select(o => o.Value ?? 0)
                     .Where(v => v is >= 0 and <= 6).Distinct().Order())
        {
            text += $" {(Stat)skillStat}: best {party.BestStat((Stat)skillStat)}, worst {party.WorstStat((Stat)skillStat)}.";
        }

        var stacks = party.Inventory;
        text += $" It carries {stacks.Stacks.Count:N0} kind{(stacks.Stacks.Count == 1 ? "" : "s")} of item.";
        _party.TooltipText = string.Join('\n', stacks.Stacks);
        _party.Text = text;
        // The answers follow the party as it now is.
        foreach (var (entity, box) in _members)
        {
            // Setting the boxes without a signal keeps their Toggled handlers from joining,
            // removing, adding or taking again.
            box.SetPressedNoSignal(party.Contains(entity));
        }

        foreach (var (held, box) in _held)
        {
            box.SetPressedNoSignal(party.HasItem(held));
        }

        _gold?.SetValueNoSignal(party.Gold);
    }

    /// Whether the party carries one item: ticking adds one, clearing takes every one.
    private CheckBox HeldItem(RecordId item)
    {
        var box = new CheckBox { Text = "The party has " + NameOf(item) };
        box.Toggled += on =>
        {
            if (_world?.Party is not { } party)
            {
                return;
            }

            if (on)
            {
                party.Inventory.Add(item, 1);
            }
            else
            {
                // TakeItem takes one at a time, so the loop runs until none is left.
                while (party.TakeItem(item))
                {
                }
            }

            // The flag network is processed after the inventory changes, as Act does after a move,
            // so it sees the new holdings.
            _game?.Network.Process();
            ShowParty();
        };
        return box;
    }

    /// Starts a run, the core's runner against the editor's game, with the log cleared.
    private void Restart()
    {
        if (_game is not { } game || _world is null)
        {
            return;
        }

        _log.Clear();
        _runner = game.Game.RunScript(_script, new Host(cue => Log(Describe(cue))), world: _world);
        Act(_runner.Start);
    }

    /// Gives the runner a move, then processes the flag network, shows the party, logs each flag that
    /// turned on or off, marks the game edited if any did, and shows the page reached.
    private void Act(Action move)
    {
        if (_game is not { } game || _runner is null)
        {
            return;
        }

        var network = game.Network;
        // Allocated once, on the first move, to the network's size at that time.
        _before ??= new bool[network.Count];
        for (var bit = 0; bit < network.Count; bit++)
        {
            _before[bit] = network.Peek(bit);
        }

        move();
        network.Process();
        ShowParty();
        // Only bits that are not derived and that differ from before the move are logged.
        var turned = Enumerable.Range(2, network.Count - 2).Where(bit => !network.IsDerived(bit) && network.Peek(bit) != _before[bit]).ToList();
        foreach (var bit in turned)
        {
            Log($"Flag {network.Id(bit).Key} {(network.Peek(bit) ? "set" : "cleared")}: {NameOf(network.Id(bit))}");
        }

        if (turned.Count > 0)
        {
            // The game is marked edited only when a move turned a flag.
            game.Edited();
        }

        ShowPage();
    }

    /// The screen the runner has reached: a wait with a button to end it, the end with what follows
    /// it, or a page with its speaker, text and answers.
    private void ShowPage()
    {
        foreach (var child in _page.GetChildren())
        {
            // Removing the children before freeing them takes them out of the box at once.
            // QueueFree alone would leave them there until the end of the frame, beside the new
            // page.
            _page.RemoveChild(child);
            child.QueueFree();
        }

        if (_runner is not { } runner)
        {
            return;
        }

        // The box is hidden on any screen but a page. Clearing _shown makes the next page draw
        // again even if it is the same one.
        if (runner.Status != ScriptStatus.Showing && _conversation is not null)
        {
            _conversation.Visible = false;
            _shown = null;
        }

        switch (runner.Status)
        {
            case ScriptStatus.Waiting:
                _status.Text = $"Waiting: {runner.Wait}.";
                var wait = new Button { Text = runner.Wait == ScriptWait.Timer ? "Let the time pass" : $"{runner.Wait} done" };
                wait.Pressed += () => Act(runner.Wait == ScriptWait.Timer ? () => runner.Step(int.MaxValue) : runner.Resume);
                _page.AddChild(wait);
                break;
            case ScriptStatus.Ended:
                var ending = runner.Ending!;
                _status.Text = (ending.Kind switch
                {
                    ScriptEndKind.Shop => "Ended, opening the speaker's shop",
                    ScriptEndKind.Train => "Ended, opening the speaker's training",
                    ScriptEndKind.Battle => "Ended, starting a battle",
                    ScriptEndKind.Camp => "Ended with the party healed",
                    _ => "Ended",
                }) + (ending.RestHours > 0 ? $"; {ending.RestHours} hours pass" : "") + (ending.PartnerJoined ? ", and the one talking leaves to join" : "")
                  + (ending.Fault is { } fault ? ". " + fault : ".");
                // ShowPage is called only from Act, which returns early when there is no game.
                foreach (var transition in Transition.AfterScript(_game!.Game, ending, ending.Speaker))
                {
                    if (transition is Transition.OpenShop shop)
                    {
                        _page.AddChild(Link(shop.Shop.Record.Id, NameOf(shop.Shop.Record.Shopkeeper) + "'s shop: "));
                    }
                    else if (transition is Transition.StartBattle { Setup: var battle })
                    {
                        _page.AddChild(Dimmed($"Battle in arena {battle.Arena} against {string.Join(", ", battle.Enemies.Select(e => NameOf(e.Entity)))}{(battle.CanFlee ? "" : ", no fleeing")}."));
                    }
                }

                break;
            default:
                var page = runner.Page!;
                // The box is drawn again only when the page changes.
                if (page != _shown)
                {
                    _shown = page;
                    _conversation?.Show(page);
                }

                // Where the box draws the choices itself, a Continue button stands in for them.
                var drawn = _conversation?.Box.ShowsLineBeforeChoices == true;
                Focus(page.Line.Node);
                _status.Text = runner.Wait == ScriptWait.Player
                    ? "Waiting for A."
                    : $"At node {page.Line.Node}.";
                _page.AddChild(Dimmed(page.Line.Speaker is { } s ? NameOf(s) : "No speaker"));
                _page.AddChild(new Label { Text = page.Line.Text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(360, 0) });
                if (DialogueBox.PicksChoice(runner) && !drawn)
                {
                    for (var choice = 0; choice < page.Choices.Count; choice++)
                    {
                        // A copy of the loop variable for the closures below, since the for loop
                        // shares one variable across its iterations.
                        var itemised = choice;
                        var button = new Button { Text = page.Choices[choice].Text, Alignment = HorizontalAlignment.Left, AutowrapMode = TextServer.AutowrapMode.WordSmart, TooltipText = $"Node {page.Choices[choice].Node}" };
                        button.Pressed += () => Act(() => runner.Choose(itemised));
                        // A mouse hover and a controller's focus move the box's cursor to the option.
                        button.MouseEntered += () => _conversation?.Point(itemised);
                        button.FocusEntered += () => _conversation?.Point(itemised);
                        _page.AddChild(button);
                    }
                }
                else
                {
                    var next = new Button { Text = "Continue (A)" };
                    next.Pressed += () => Act(() =>
                    {
                        // With a box, the press goes to the box, which decides how to move the
                        // runner on. Without one, the runner simply continues.
                        if (_conversation is { } box)
                        {
                            box.Accept(runner);
                            return;
                        }

                        runner.Continue();
                    });
                    _page.AddChild(next);
                }

                break;
        }
    }

    /// The text with the `{player}` marker replaced by the player's name, or by the hero's where there
    /// is no game.
    private string Display(string text) => text.Replace("{player}", _world?.PlayerName ?? _catalog.Plugins.TryGet<DbRecord>(GameState.Alaron)?.Name ?? "Alaron", StringComparison.Ordinal);

    private void Log(string line) => _log.AddItem(line);

    private string Describe(ScriptCue cue) => cue switch
    {
        CameraCue c => $"Camera {c.Command}{(c.RefPoint is { } ref0 ? $" ref {ref0}" : "")}{(c.Actor is { } a ? " " + NameOf(a) : "")}, {c.Ticks} ticks",
        FaceCue c => $"{Who(c.Actor)} faces ref {c.RefPoint}",
        SpawnCue c => $"{Who(c.Actor)} spawns at ref {c.RefPoint}",
        MoveCue c => $"{Who(c.Actor)} {(c.Run ? "runs" : "walks")} to ref {c.RefPoint}",
        AnimateCue { Actor: null } c => $"Animation {c.Request} with no actor: nothing plays",
        AnimateCue { Actor: { } actor } c => $"{NameOf(actor)} plays animation {c.Request}",
        HoldCue { Item: null } c => Who(c.Actor) + " puts it away",
        HoldCue { Item: { } item } c => Who(c.Actor) + " holds " + NameOf(item),
        // A sound with no name prints its index.
        SoundCue c => c.Sound == ScriptSound.Table ? $"Sound {c.Index}" : $"Sound: {c.Sound}",
        FadeOutCue => "Fade out",
        _ => cue.ToString()!,
    };

    private string Who(RecordId? actor) => actor is { } a ? NameOf(a) : "No one";

    /// Puts every cue the runner makes to the log as it comes.
    private sealed class Host(Action<ScriptCue> log) : IScriptHost
    {
        public void Cue(ScriptCue cue) => log(cue);
    }

    /// The runner's world while editing: the editor's game, with skill checks that may be fixed and
    /// what the script changes logged.
    private sealed class EditorWorld(EditorGame editor, Action<string> log, Func<RecordId, string> name) : IScriptWorld
    {
        private GameState Game => editor.Game;
        /// <summary>
        /// The same game, seen through its IScriptWorld members, so every call the panel does not
        /// override keeps the game's own behaviour.
        /// </summary>
        private IScriptWorld World => editor.Game;

        public Party Party => Game.Party;
        /// The step a skill check gives, per skill, where the panel fixes it; the rest are rolled.
        public Dictionary<int, int> FixedChecks { get; } = [];

        public int PartySize => World.PartySize;
        public string PlayerName => World.PlayerName;

        public uint Gold { get => World.Gold; set => World.Gold = value; }

        public bool InParty(RecordId entity) => World.InParty(entity);
        public bool HasItem(RecordId item) => World.HasItem(item);
        public int BestStat(int stat) => World.BestStat(stat);
        public int WorstStat(int stat) => World.WorstStat(stat);
        public int MemberStat(RecordId? member, int stat) => World.MemberStat(member, stat);
        public bool TryRecall(Memory memory, out int value) => World.TryRecall(memory, out value);
        public void Remember(Memory memory, int value) => World.Remember(memory, value);

        public int SkillCheck(int skill, IRandom random)
        {
            if (FixedChecks.TryGetValue(skill, out var fixedStep))
            {
                log($"{SkillName(skill)} check: fixed at {fixedStep}");
                return fixedStep;
            }

            var rolled = World.SkillCheck(skill, random);
            log($"{SkillName(skill)} check: rolled {rolled}");
            return rolled;
        }
        public void CampHeal()
        {
            World.CampHeal();
            log("The party is healed");
        }

        public void AddItem(RecordId item)
        {
            if (Game.Items.TryGet(item) is null)
            {
                log(name(item) + " would be added, but no plugin has it");
            }
            else
            {
                // Add returns false when the inventory has no room.
                log(Party.Inventory.Add(item, 1) ? name(item) + " added" : name(item) + " isn't added: the inventory is full");
            }
        }

        public bool TakeItem(RecordId item)
        {
            var taken = World.TakeItem(item);
            log(taken ? name(item) + " taken" : name(item) + " isn't held, so nothing is taken");
            return taken;
        }

        public bool AddMember(RecordId entity)
        {
            // Both states are read before Join, which changes them, so the log can tell a repeat
            // or a rejoin from a new join.
            var held = Party.Contains(entity);
            var rejoins = Party.Kept.ContainsKey(entity);
            var joined = Join(entity);
            // A failed join is put down to a full party when the party holds four, and to a
            // missing character record otherwise.
            log(!joined ? name(entity) + " can't join: " + (Party.Count == 4 ? "the party is full" : "there's no character record")
                : held ? name(entity) + " is already in the party, so isn't added again"
                : rejoins ? name(entity) + " rejoins as they were when they left"
                : name(entity) + " joins");
            return joined;
        }
        public void RemoveMember(RecordId entity)
        {
            // What they wore goes to the inventory, as in the live game.
            var present = Party.Contains(entity);
            World.RemoveMember(entity);
            log(present ? name(entity) + " leaves, and what they wore goes to the inventory" + (Party.Kept.ContainsKey(entity) ? "; their sheet is kept" : "") : name(entity) + " isn't in the party, so no one leaves");
        }
        /// <summary>
        /// Public, so the panel's party boxes can add a member without the log line that AddMember
        /// writes.
        /// </summary>
        public bool Join(RecordId entity) => World.AddMember(entity);

        public bool AddExp(RecordId member, int amount)
        {
            if (Party.Get(member) is not { } character)
            {
                log($"{name(member)} would gain {amount} experience, but isn't in the party");
                return false;
            }

            // Level and total are read before the gain. The log reports the experience actually
            // added, which can differ from the amount asked for, and any level reached.
            var was = character.Level;
            var before = character.TotalExp;
            World.AddExp(member, amount);
            log($"{name(member)} gains {character.TotalExp - before:N0} experience" + (character.Level > was ? $" and reaches level {character.Level}" : ""));
            return true;
        }
    }
}
