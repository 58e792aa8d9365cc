/*
 * Holds one magic entry as an immutable record. SpellEffects defaults to 15, PotionEffects to 7,
 * and Refused and Resisted to null.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Record equality compares KeptAfterBattle by reference, not by its contents.
/// </summary>
public sealed record MagicRecord(
	RecordId Id,
	CastChance Chance,
	ResistRoll Resist,
	int RoundTicks,
	int MostDisabled,
	float Improvement,
	int MaxLevel,
	IReadOnlyList<RecordId> KeptAfterBattle,
	int SpellEffects = 15,
	int PotionEffects = 7,
	RecordId? Refused = null,
	RecordId? Resisted = null);
