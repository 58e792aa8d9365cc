/*
 * Defines records for weapon skills, spells, stats and skills, and converts between a flat 24-slot
 * list of optional levels and the grouped skill, weapon and shield values.
 */
#pragma warning disable CA1002
using System;
using System.Collections.Generic;


namespace DRADALIA.Plugins.Records;

/// <summary>
/// Every level defaults to null, so callers set only the weapons they need.
/// </summary>
public sealed record WeaponSkillLevels(
	int? Bite = default, int? Breath = default, int? Claw = default, int? Hafted = default,
	int? Missile = default, int? Pole = default, int? Spit = default, int? Sting = default,
	int? Sword = default, int? Thrown = default, int? Tusk = default);

public static class SkillSlots {

	/// <summary>
	/// Twelve skills, eleven weapon skills and one shield slot.
	/// </summary>
	public const int Count = 24;

	/// <summary>
	/// Slot order must match Split: skills at 0–11, weapons at 12–22, shield at 23.
	/// </summary>
	public static int?[] ToArray(SkillLevels skills, WeaponSkillLevels weapons, int? shield)
		=> [
			skills.Alchemist, skills.Diplomat, skills.Healer, skills.Loremaster, skills.Mechanic,
			skills.Merchant, skills.Ranger, skills.Stealth, skills.Thief, skills.Troubadour,
			skills.Warrior, skills.Wizard,
			weapons.Bite, weapons.Breath, weapons.Claw, weapons.Hafted, weapons.Missile,
			weapons.Pole, weapons.Spit, weapons.Sting, weapons.Sword, weapons.Thrown,
			weapons.Tusk, shield];

	/// <summary>
	/// Inverse of ToArray; for example levels[12] becomes Bite and levels[23] the shield.
	/// </summary>
	public static (SkillLevels Skills, WeaponSkillLevels Weapons, int? Shield) Split(IReadOnlyList<int?> levels) {
		// Any other length throws rather than misplacing or dropping slots.
		if (levels.Count != Count) {
			throw new ArgumentException($"There are {Count} skills, weapon skills and the shield.",
				nameof(levels));
		}
		return (
			new(levels[0], levels[1], levels[2], levels[3], levels[4], levels[5],
				levels[6], levels[7], levels[8], levels[9], levels[10], levels[11]),
			new(levels[12], levels[13], levels[14], levels[15], levels[16], levels[17],
				levels[18], levels[19], levels[20], levels[21], levels[22]),
			levels[23]);
	}

}

public sealed record KnownSpell(RecordId Spell, int Level);

public sealed record StatRecord(
	RecordId Id, string Name, string Description,
	int BaseCap, int Cap, int? TrainingCost);

/// <summary>
/// Icon is optional and defaults to null.
/// </summary>
public sealed record SkillRecord(
	RecordId Id, string Name, string Description,
	int TrainingCost, int BaseCap, int Cap, RecordId? Icon = null);
