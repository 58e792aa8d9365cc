using DRADALIA.Core.Combat;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Scripts;

/// <summary>
/// Runs one dialogue script: walks its nodes from the first, applies each node's commands
/// through <see cref="ScriptOps"/>, hands the staging to its host as cues, and stops on a
/// page to read, a choice to make, a wait for the stage, or the end.
/// </summary>
/// <remarks>
/// A line node shows its text, then follows its link; with none it goes back to the last menu.
/// An if node follows its first link when its condition is 1, else its second. A case node
/// follows the link whose range holds its condition, or a roll where it asks none. A menu node
/// shows its text with its links' texts to choose from.
/// </remarks>
public sealed class ScriptRunner
{
    /// <summary>A camera move's length until the script times one.</summary>
    public const int DefaultCameraTicks = 60;

    /// <summary>The hours a camp scene rests the party.</summary>
    public const int CampRestHours = 8;

    /// <summary>The most nodes one move may pass before the script is taken to loop.</summary>
    public const int MostNodes = 1000;

    private readonly FlagNetwork _flags;
    private readonly IScriptWorld _world;
    private readonly IScriptHost _host;
    private readonly IRandom _random;
    private readonly Func<RecordId, DialogueRecord?> _lookup;
    private readonly ScriptOps _ops;
    private readonly Dictionary<int, DialogueNode> _nodes;
    private readonly List<RecordId> _enemies = [];
    private IReadOnlyList<int> _choices = [];
    private int _node;
    private int _op;
    private int _selector;
    private int? _menu;
    private bool _chosen;
    private bool _midNode;
    private int _timer;
    private int _cameraTicks = DefaultCameraTicks;
    private int _arena, _collisionByte, _aniByte;
    private ScriptEndKind _kind = ScriptEndKind.Ended;
    private bool _partnerJoined;

    public ScriptRunner(DialogueRecord script, FlagNetwork flags, IScriptWorld world, IScriptHost host,
        IRandom random, Func<RecordId, DialogueRecord?> lookup, ScriptStart? start = null,
        RecordId? randomSkillChecks = null)
    {
        Script = script;
        _flags = flags;
        _world = world;
        _host = host;
        _random = random;
        _lookup = lookup;
        _nodes = script.Nodes.ToDictionary(n => n.Index);
        _ops = new ScriptOps(flags, world, random, randomSkillChecks, host, new Dictionary<int, int>(), start?.MapObject);
    }

    public DialogueRecord Script { get; }

    public ScriptStatus Status { get; private set; } = ScriptStatus.Waiting;

    /// <summary>What the script waits for: the stage while <see cref="ScriptStatus.Waiting"/>, the player
    /// on a line to read; none on a choice.</summary>
    public ScriptWait? Wait { get; private set; }

    /// <summary>The page showing, while <see cref="ScriptStatus.Showing"/>.</summary>
    public ScriptPage? Page { get; private set; }

    /// <summary>How it ended, once <see cref="ScriptStatus.Ended"/>.</summary>
    public ScriptEnding? Ending { get; private set; }

    /// <summary>The one speaking now.</summary>
    public RecordId? Speaker { get; private set; }

    /// <summary>Runs from the first node.</summary>
    public void Start()
    {
        Go(Script.Nodes.Count > 0 ? Script.Nodes[0].Index : 0);
        Run();
    }

    /// <summary>Passes <paramref name="ticks"/> of a timed wait; the script goes on once it is over.</summary>
    public void Step(int ticks = 1)
    {
        if (Status != ScriptStatus.Waiting || Wait != ScriptWait.Timer) return;
        _timer -= Math.Min(_timer, ticks);
        if (_timer == 0) Resume();
    }

    /// <summary>The stage has done what the script waited for.</summary>
    public void Resume()
    {
        if (Status != ScriptStatus.Waiting || Wait is null) return;
        Wait = null;
        Status = ScriptStatus.Showing;
        Run();
    }

    /// <summary>The line showing has been read.</summary>
    public void Continue()
    {
        if (Status != ScriptStatus.Showing || Page is null) return;
        if (Page.Choices.Count > 0) { Choose(0); return; }
        Page = null;
        Wait = null;
        if (!_midNode && _nodes.TryGetValue(_node, out var node) && !Follow(node)) return;
        Run();
    }

    /// <summary>Takes the menu's choice <paramref name="choice"/>: its node's commands run, and on from it.</summary>
    public void Choose(int choice)
    {
        if (Status != ScriptStatus.Showing || Page is null || choice < 0 || choice >= _choices.Count) return;
        Page = null;
        Wait = null;
        Go(_choices[choice]);
        _chosen = true;
        Run();
    }

    /// <summary>Passes every wait and every line up to the next choice or the end.</summary>
    public void Skip()
    {
        for (int i = 0; i < MostNodes && Status != ScriptStatus.Ended; i++)
        {
            if (Status == ScriptStatus.Waiting) { _timer = 0; Resume(); }
            else if (Page is { Choices.Count: 0 }) Continue();
            else return;
        }
    }

    private void Go(int node)
    {
        _node = node;
        _op = 0;
        _selector = 0;
        _chosen = false;
        _midNode = false;
    }

    /// <summary>From where it stands to the next stop.</summary>
    private void Run()
    {
        Status = ScriptStatus.Showing;
        for (int passed = 0; passed < MostNodes; passed++)
        {
            if (!_nodes.TryGetValue(_node, out var node))
            {
                End($"goes to node {_node}, which it doesn't have.");
                return;
            }
            var ops = node.Ops ?? [];
            _midNode = true;
            while (_op < ops.Count)
                if (!Do(ops[_op++])) return;
            _midNode = false;

            var links = node.Links ?? [];
            switch (node.Kind)
            {
                case DialogueNodeKind.If:
                    if (links.Count == 0) { Follow(node); break; }
                    Go(_selector == 1 || links.Count == 1 ? links[0] : links[1]);
                    break;
                case DialogueNodeKind.Case:
                    if (Pick(node, links) is not { } picked) { End(); return; }
                    Go(picked);
                    break;
                case DialogueNodeKind.Menu when !_chosen:
                    _menu = node.Index;
                    _choices = [.. links.Where(_nodes.ContainsKey)];
                    Show(node.Text, [.. _choices.Select(c => new ScriptLine(c, GameState.Alaron, _nodes[c].Text))], null);
                    return;
                default:
                    if (!_chosen && node.Text.Length > 0)
                    {
                        Show(node.Text, [], ScriptWait.Player);
                        return;
                    }
                    if (!Follow(node)) return;
                    break;
            }
            if (Status == ScriptStatus.Ended) return;
        }
        End($"passes {MostNodes} nodes without stopping.");
    }

    /// <summary>On from a node: its link, else back to the last menu, else the end.</summary>
    private bool Follow(DialogueNode node)
    {
        if (node.Links is { Count: > 0 } links) Go(links[0]);
        else if (_menu is { } menu && menu != node.Index) Go(menu);
        else { End(); return false; }
        return true;
    }

    /// <summary>The case's link whose range holds the selector: the condition asked, else a roll over the ranges.</summary>
    private int? Pick(DialogueNode node, IReadOnlyList<int> links)
    {
        var ranges = links.Where(_nodes.ContainsKey).Select(l => (Link: l, Range: _nodes[l].Selects)).ToList();
        int selector = _selector;
        if (!(node.Ops ?? []).Any(o => o.Command.IsCondition()))
        {
            int top = ranges.Select(r => r.Range is { } range ? range.Max ?? range.Min : 0).DefaultIfEmpty(0).Max();
            selector = _random.Range(0, top);
        }
        foreach (var (link, range) in ranges)
            if (range is null || range.Holds(selector))
                return link;
        return null;
    }

    private void Show(string text, IReadOnlyList<ScriptLine> choices, ScriptWait? wait)
    {
        Page = new ScriptPage(new ScriptLine(_node, Speaker, text), choices);
        if (choices.Count == 0) _choices = [];
        Wait = wait;
        Status = ScriptStatus.Showing;
    }

    private void Hold(ScriptWait wait)
    {
        Wait = wait;
        Status = ScriptStatus.Waiting;
    }

    /// <summary>One command; false when the script stops on it: a wait, a page or the end.</summary>
    private bool Do(DialogueOp op)
    {
        int value = op.Value ?? 0;
        RecordId? target = op.Target;
        DialogueCommand command = op.Command;

        if (command.IsCondition())
        {
            _selector = _ops.Condition(command, target, value, Speaker);
            return true;
        }
        switch (command)
        {
            case DialogueCommand.SetSpeaker:
                Speaker = target;
                return true;
            case DialogueCommand.CameraTime:
                _cameraTicks = Math.Max(value, 1);
                return true;
            case >= DialogueCommand.CameraCutTo and <= DialogueCommand.CameraTrackOn:
                _host.Cue(new CameraCue(command, command.TakesRefPoint() ? value : null, target, Speaker, _cameraTicks));
                return true;
            case DialogueCommand.AddEnemy:
                if (target is { } enemy) _enemies.Add(enemy);
                return true;
            case DialogueCommand.FaceRefPoint:
                _host.Cue(new FaceCue(Speaker, value));
                return true;
            case DialogueCommand.CreateActor:
                _host.Cue(new SpawnCue(Speaker, value));
                return true;
            case DialogueCommand.SetCollideByte:
                _collisionByte = value;
                return true;
            case DialogueCommand.SetBattlefield:
                _arena = value;
                return true;
            case DialogueCommand.SetAniByte:
                _aniByte = value;
                return true;
            case DialogueCommand.EndDialogue:
                End();
                return false;
            case DialogueCommand.FadeOut:
                _host.Cue(new FadeOutCue());
                return true;
            case DialogueCommand.WalkTo or DialogueCommand.RunTo:
                _host.Cue(new MoveCue(Speaker, value, command == DialogueCommand.RunTo));
                Hold(ScriptWait.Move);
                return false;
            case DialogueCommand.PlayAnimation:
                _host.Cue(new AnimateCue(Speaker, value));
                Hold(ScriptWait.Animation);
                return false;
            case DialogueCommand.PlaySound:
                _host.Cue(new SoundCue(ScriptSound.Table, value));
                return true;
            case DialogueCommand.Shop:
                End(kind: ScriptEndKind.Shop);
                return false;
            case DialogueCommand.Train:
                End(kind: ScriptEndKind.Train);
                return false;
            case DialogueCommand.Battle:
                End(kind: ScriptEndKind.Battle);
                return false;
            case DialogueCommand.RandomLine:
                if (target is { } other && _lookup(other) is { } lines
                    && lines.Nodes.Where(n => n.Text.Length > 0).ToList() is { Count: > 0 } said)
                {
                    Show(said[_random.Range(0, said.Count - 1)].Text, [], ScriptWait.Player);
                    return false;
                }
                return true;
            case DialogueCommand.ShowItem:
                _host.Cue(new HoldCue(Speaker, target));
                return true;
            case DialogueCommand.HideItem:
                _host.Cue(new HoldCue(Speaker, null));
                return true;
            case DialogueCommand.CampHeal:
                _world.CampHeal();
                _kind = ScriptEndKind.Camp;
                return true;
            case DialogueCommand.Wait:
                _timer = Math.Max(value, 0);
                if (_timer == 0) return true;
                Hold(ScriptWait.Timer);
                return false;
            case DialogueCommand.WaitForCamera:
                Hold(ScriptWait.Camera);
                return false;
            case DialogueCommand.AddMember or DialogueCommand.RemoveMember or DialogueCommand.SetFlag
                or DialogueCommand.ClearFlag or DialogueCommand.AddGold or DialogueCommand.TakeGold
                or DialogueCommand.AddItem or DialogueCommand.TakeItem or DialogueCommand.AddExp:
                if (!_ops.Effect(command, target, value, Speaker))
                {
                    End();
                    return false;
                }
                if (command == DialogueCommand.AddMember && target is { } joined && joined == Speaker) _partnerJoined = true;
                return true;
            default:
                // Unimplemented, Unknown53 and ResetVisited change nothing the game keeps.
                return true;
        }
    }

    private void End(string? fault = null, ScriptEndKind? kind = null)
    {
        if (Status == ScriptStatus.Ended) return;
        if (kind is { } k) _kind = k;
        if (fault is null && Script.DoneFlag is { } done) _flags.TrySet(done, true);
        BattleSetup? battle = _kind == ScriptEndKind.Battle
            ? BattleSetup.Scripted(_enemies, _arena, _collisionByte, _aniByte, true, Script.BattleFlag)
            : null;
        Ending = new ScriptEnding(_kind, Speaker, battle, Script.Rest ? CampRestHours : 0, _partnerJoined, fault);
        Page = null;
        Wait = null;
        Status = ScriptStatus.Ended;
    }
}
