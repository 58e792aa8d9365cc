using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

/// <param name="record">The record: this never changes, and the other levels need it.</param>
public sealed class Teleporter(TeleporterObject record)
{
	public TeleporterObject Record { get; } = record;

	public int LockLevel { get; internal set; } = record.LockLevel;

	public int TrapLevel { get; internal set; } = record.TrapLevel;

	public int SecretLevel { get; internal set; } = record.SecretLevel;
}
