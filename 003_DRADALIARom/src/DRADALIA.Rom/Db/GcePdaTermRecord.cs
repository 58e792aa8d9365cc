/*
 * Immutable term record linking a ladder, a browse folder and a jump ladder, each by id with
 * optional names, alongside many raw flag, position and unlabelled bytes. HasTailMarker turns one
 * byte into a bool. HasKnownLadderNames looks only at the first ladder's names and ignores those
 * of the browse folder and the jump ladder.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

public sealed record GcePdaTermRecord(
    ItemId LadderId,
    string? LadderDisplayName,
    string? LadderXkiName,
    string? LadderXkiAltName,
    ItemId BrowseFolderId,
    string? BrowseFolderDisplayName,
    string? BrowseFolderTitle,
    ItemId JumpLadderId,
    string? JumpLadderDisplayName,
    string? JumpLadderXkiName,
    string? JumpLadderXkiAltName,
    byte TerminalFlagsPrimary,
    byte TerminalFlagsSecondary,
    byte NodeCount,
    byte LadderKind,
    byte TerminalMixedFlags,
    byte GateAPosA,
    byte GateAPosB,
    byte GateASentinel24,
    byte GateBPosA,
    byte GateBPosB,
    byte GateBSentinel25,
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
    byte Unk54,
    byte Unk56,
    byte Unk57,
    byte Unk58,
    byte Unk59,
    byte Unk5A,
    byte Unk5B,
    byte Unk5C,
    byte Unk5D,
    byte TailMarkerNonzero,
    byte Unk5E,
    byte Unk60,
    byte Unk62,
    byte Unk63,
    byte Unk64,
    byte Unk65)
{
  /// <summary>
  /// Any nonzero value counts, not just 1.
  /// </summary>
  public bool HasTailMarker => TailMarkerNonzero != 0;
  /// <summary>
  /// Null, empty or whitespace-only names are treated as absent, so a record with only blank names
  /// gives false.
  /// </summary>
  public bool HasKnownLadderNames =>
    !string.IsNullOrWhiteSpace(LadderDisplayName) ||
    !string.IsNullOrWhiteSpace(LadderXkiName) ||
    !string.IsNullOrWhiteSpace(LadderXkiAltName);
}
