/*
 * Immutable record holding one ladder entry's optional names alongside its ids and many
 * single-byte fields, each exposed under its own property. HasKnownNames reports whether any of
 * the three names has visible text.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

public sealed record GcePdaLadderRecord(
    ItemId Id,
    string? DisplayName,
    string? XkiName,
    string? XkiAltName,
    byte TypeFlags,
    byte NodeCount,
    byte LadderKind,
    byte Unk27,
    byte NextPosA,
    byte PrevPosA,
    byte ParentPosA,
    byte ChildPosA,
    byte NextPosB,
    byte PrevPosB,
    byte ParentPosB,
    byte ChildPosB,
    byte NodeChainAPrev,
    byte NodeChainANext,
    byte NodeChainAParent,
    byte NodeChainAChild,
    byte NodeChainBPrev,
    byte NodeChainBNext,
    byte NodeChainBParent,
    byte NodeChainBChild,
    byte PosB42,
    byte PosB43,
    byte NodeCount3E,
    byte Unk50,
    byte Unk51,
    byte Unk52,
    byte LeafValueA,
    byte LeafValueB,
    byte Unk56,
    byte Unk57,
    ItemId StartNodeId,
    byte InversedFlag,
    byte TerminalFlags5C,
    byte TerminalFlags5D,
    byte TerminalFlags5E,
    byte TerminalFlags5F,
    byte TerminalFlags60,
    byte Unk61,
    byte Unk62,
    byte Unk63,
    byte Unk64,
    byte Unk65)
{
  /// <summary>
  /// True when at least one of the three names has a non-whitespace character; null, empty and
  /// whitespace-only names all count as missing.
  /// </summary>
  public bool HasKnownNames =>
    !string.IsNullOrWhiteSpace(DisplayName) ||
    !string.IsNullOrWhiteSpace(XkiName) ||
    !string.IsNullOrWhiteSpace(XkiAltName);
}
