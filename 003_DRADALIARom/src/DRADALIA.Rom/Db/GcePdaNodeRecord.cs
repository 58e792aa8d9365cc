/*
 * Immutable node record: UsesGcheckValue is true only for NodeKind 2 and UsesGcheckOpcode only for
 * NodeKind 0, so other kinds set neither.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

public sealed record GcePdaNodeRecord(ItemId Id, ItemId Value, byte NodeKind, byte Opcode, byte[] Payload, string? PayloadText)
{
  public bool UsesGcheckValue => NodeKind == 2;
  public bool UsesGcheckOpcode => NodeKind == 0;
  public bool PayloadLooksLikeText => !string.IsNullOrWhiteSpace(PayloadText);
}
