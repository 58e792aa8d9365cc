using System.Collections.Generic;
using DRADALIA.Core.Combat;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Scripts;

/// <summary>One beginning: the reference point, scoped to what owns it.</summary>
public sealed record ScriptStart(int RefPoint = 0, RecordId? MapObject = null);

/// <summary>One stop in a conversation: a node's line, spoken, or the absence of one.</summary>
public sealed record ScriptLine(int Node, RecordId? Speaker, string? Text);

/// <summary>A page: the line that has been said, and the choices offered with it.</summary>
public sealed record ScriptPage(ScriptLine Line, IReadOnlyList<ScriptLine> Choices);

/// <summary>
/// How a conversation ended.
/// </summary>
public sealed record ScriptEnding(
    ScriptEndKind Kind,
    RecordId? Speaker,
    BattleSetup? Battle,
    int RestHours,
    bool PartnerJoined,
    string? Fault = null);
