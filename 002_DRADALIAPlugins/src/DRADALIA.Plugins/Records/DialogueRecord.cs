using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// NPC dialogue tree.
/// </summary>
public sealed record DialogueRecord(
    RecordId Id,
    int Number,
    DialogueMode Mode,
    [property: KeyedList("Index")] IReadOnlyList<DialogueNode> Nodes,
    IReadOnlyList<RecordId>? Actors = null,
    RecordId? DoneFlag = null,
    int? Backdrop = null,
    RecordId? BattleFlag = null,
    bool Rest = false,
    int BlankNodes = 0);

/// <summary>
/// One conversation node with inline operations.
/// </summary>
public sealed record DialogueNode(
    int Index,
    DialogueNodeKind Kind,
    string Text = "",
    IReadOnlyList<DialogueOp>? Ops = null,
    IReadOnlyList<int>? Links = null,
    DialogueRange? Selects = null);
