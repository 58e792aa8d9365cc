/*
 * Reads and writes one member slot of a bit-packed save, field by field, in one fixed order that
 * Read and Write must share so later fields stay aligned. A zero id byte marks an empty slot, and
 * both sides pass over it whole: 1280 bits for a party slot, 720 for a kept one. Party slots also
 * carry 15 effects and 7 potions. Members whose school lookup gives None have 52 extra bits after
 * their spell levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// One member's numbers, read the way the run writes them out.
/// </summary>
public sealed record PakSheet(
	int Entity,
	uint TotalExp,
	uint SpendableExp,
	IReadOnlyList<int> Trained,
	IReadOnlyList<int> Current,
	IReadOnlyList<int> Skills,
	PakItem Armor,
	PakItem Shield,
	PakItem Weapon,
	IReadOnlyList<PakItem> Gear,
	IReadOnlyList<int> Unschooled,
	IReadOnlyList<int> Schooled,
	IReadOnlyList<PakEffect> Effects,
	IReadOnlyList<PakPotion> Potions
)
{
	/// <summary>
	/// Pairs of stat index and bit width, in stream order; index 5 comes first with 8 bits, so it
	/// holds 0 to 255, while the 5-bit stats hold 0 to 31.
	/// </summary>
	internal static readonly (int Index, int Bits)[] StatOrder =
	[
		(5, 8), (3, 6), (6, 6),
		(1, 5), (0, 5), (4, 5), (2, 5)
	];

	public static readonly IReadOnlyList<int> SavedSkills =
		[0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 15, 16, 17, 20, 21, 23];

	const int KeptBits = 720;
	const int PartyBits = 1280;
	const int ChaosPadding = 52;
	const int EffectCount = 15, PotionCount = 7;

	internal static PakSheet Read(ref BitReader bits, bool party, Func<int, MagicSchool> schoolOf)
	{
		var saved = (int)bits.Read(8);
		// An empty slot is skipped whole, minus the 8-bit id already read, so the next slot starts
		// aligned.
		if (saved is 0) { bits.Skip((party ? PartyBits : KeptBits) - 8); return null; }
		// The stored byte is an offset: saved 1 gives entity 0x201, and saved 255 gives 0x2FF.
		var entity = 0x200 + saved;
		uint totalExp = bits.Read(24), spendableExp = bits.Read(24);
		var trained = ReadStats(ref bits);
		var current = ReadStats(ref bits);
		var skills = new int[SavedSkills.Count];
		for (var i = 0; i < skills.Length; i++) skills[i] = (int)bits.Read(4);
		var armor = PakItem.Read(ref bits);
		var shield = PakItem.Read(ref bits);
		var weapon = PakItem.Read(ref bits);
		var gear = new PakItem[12];
		for (var i = 0; i < gear.Length; i++) gear[i] = PakItem.Read(ref bits);
		var unschooled = new int[10];
		for (var i = 0; i < unschooled.Length; i++) unschooled[i] = (int)bits.Read(4);
		var schooled = new int[13];
		for (var i = 0; i < schooled.Length; i++) schooled[i] = (int)bits.Read(4);
		// The school lookup must give the same answer in Read and Write, or the padding shifts
		// every later field.
		if (schoolOf(entity) is MagicSchool.None) bits.Skip(ChaosPadding);
		var effects = new PakEffect[party ? EffectCount : 0];
		var potions = new PakPotion[party ? PotionCount : 0];
		for (var i = 0; i < effects.Length; i++) effects[i] = PakEffect.Read(ref bits);
		for (var i = 0; i < potions.Length; i++) potions[i] = PakPotion.Read(ref bits);
		return new PakSheet(entity, totalExp, spendableExp, trained, current, skills, armor,
			shield, weapon, gear, unschooled, schooled, effects, potions);
	}

	internal static void Write(ref BitWriter bits, PakSheet? sheet, bool party, Func<int, MagicSchool> schoolOf)
	{
		if (sheet is null) { bits.Skip(party ? PartyBits : KeptBits); return; }

		// Only offsets 1 to 255 fit the id byte, and 0 would read back as an empty slot.
		if (sheet.Entity is <= 0x200 or > 0x2FF)
			throw new InvalidOperationException(
				$"Entity 0x{sheet.Entity:X4} can't be saved: the save keeps 0x0201 to 0x02FF.");
		bits.Write((uint)(sheet.Entity - 0x200), 8);
		bits.Write(sheet.TotalExp, 24);
		bits.Write(sheet.SpendableExp, 24);
		foreach (var numbers in (IReadOnlyList<int>[])[sheet.Trained, sheet.Current])
			foreach (var (stat, bitCount) in StatOrder) bits.Write((uint)numbers[stat], bitCount);
		foreach (var level in sheet.Skills) bits.Write((uint)level, 4);
		PakItem.Write(ref bits, sheet.Armor);
		PakItem.Write(ref bits, sheet.Shield);
		PakItem.Write(ref bits, sheet.Weapon);
		foreach (var item in sheet.Gear) PakItem.Write(ref bits, item);
		foreach (var level in sheet.Unschooled.Concat(sheet.Schooled)) bits.Write((uint)level, 4);
		if (schoolOf(sheet.Entity) is MagicSchool.None) bits.Skip(ChaosPadding);
		if (!party) return;
		// Missing effects and potions are written as null entries, and any past the fixed counts
		// are not written.
		for (var i = 0; i < EffectCount; i++)
			PakEffect.Write(ref bits, i < sheet.Effects.Count ? sheet.Effects[i] : null);
		for (var i = 0; i < PotionCount; i++)
			PakPotion.Write(ref bits, i < sheet.Potions.Count ? sheet.Potions[i] : null);
	}

	internal static int[] ReadStats(ref BitReader bits)
	{
		var numbers = new int[7];
		// Values land by stat index, so the array is in index order, not stream order.
		foreach (var (stat, bitCount) in StatOrder) numbers[stat] = (int)bits.Read(bitCount);
		return numbers;
	}
}
