/*
 * Immutable record of optional magic visuals. Every parameter has a default, so it can be built
 * with no arguments.
 */
namespace DRADALIA.Plugins.Records;

public sealed record MagicVisuals(
	RecordId? Caster = null,
	RecordId? Target = null,
	bool TargetAtHead = false,
	RecordId? Aura = null,
	int CasterMemory = 0,
	int TargetMemory = 0);
