using DRADALIA.Core.Characters;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using System;
using System.Collections.Generic;
using System.Linq;


namespace DRADALIA.Core.Items;

/// <summary>
/// The gold and the items of one loot roll.
/// </summary>
public sealed record LootRoll(int Gold, IReadOnlyList<(RecordId Item, int Count)> Items);

/// <summary>
/// The rules of containers: loot rolls, picking locks, disarming traps
/// and the damage a sprung trap deals.
/// </summary>
public static class Containers
{
	/// <summary>
	/// Rolls a loot table: the gold, doubled; one of the three reagents at
	/// the table's own chance and range; then each drop at its chance, the
	/// first two with a rolled count, the rest one apiece.
	/// </summary>
	public static LootRoll Roll(LootRecord loot, InventoryRecord rules, IRandom random)
	{
		// The doubled gold is cut to 16 bits: 40000 doubled is 80000, which wraps to 14464.
		ushort gold = (ushort)(random.Range(loot.GoldMin, loot.GoldMax) << 1);

		var items = new List<(RecordId, int)>();

		// the reagent slot: one of the three reagents, at its own chance and range
		RecordId[] herbs = [rules.Spice, rules.Herb, rules.Gemstone];
		RecordId reagent = herbs[random.Range(0, 2)];
		Drop(reagent, loot.ReagentChance, loot.ReagentMin, loot.ReagentMax, true);

		// then the drops in order; only the first two roll their count
		for (int slot = 0; slot < loot.Drops.Count; slot++)
		{
			// Slots 0 and 1 roll their count; later drops come one apiece.
			Drop(loot.Drops[slot].Item, loot.Drops[slot].Chance, loot.Drops[slot].Min, loot.Drops[slot].Max, slot < 2);
		}

		return new LootRoll(gold, items);

		void Drop(RecordId? item, int chance, int min, int max, bool counted)
		{
			// A chance of 0 never drops; otherwise a D100 at or under the chance drops, so 100
			// always does.
			if (chance == 0 || random.RollD(1, 100) > chance) return;

			int count = counted ? random.Range(min, max) : 1;
			// The count is rolled before the item is checked, so a null item or a zero count still
			// uses the roll.
			if (item is RecordId name && count != 0) items.Add((name, count));
		}
	}

	/// <summary>The harvest share: the best Ranger's Intelligence plus seven times his Ranger skill, times a D100 percentage, held between 0 and 1.</summary>
	public static float HarvestShare(Party party, IRandom random)
	{
		var farmer = party.MostSkilled(Skill.Ranger);
		if (farmer is null) return 0;
		// With Intelligence 10 and Ranger 5 the share is 45, and a roll of 50 makes it 22.5, held
		// to 1. Below 1 it takes weak farmers or low rolls: Intelligence 10, Ranger 0, roll 5
		// gives 0.5.
		float share = farmer.Stats.Modified(Stat.Intelligence) + (farmer.Skills.Modified(Skill.Ranger) * 7);
		float roll = random.RollD(1, 100);
		share *= roll / 100;
		return share < 1 ? share < 0 ? 0 : share : 1;
	}

	/// <summary>A harvested count: the stored count times the share, whole, at least one.</summary>
	public static int Harvest(int count, float share)
	{
		float grown = count;
		grown *= share;
		// Truncated to a byte: 10 at 0.5 gives 5; 300 at 1 wraps to 44, and a wrap to 0 gives 1.
		byte whole = (byte)(uint)grown;
		return whole != 0 ? whole : 1;
	}

	/// <summary>
	/// Picking a lock: the best Thief, his rating capped at 10, against the
	/// lock's level; if he can manage it, a stamina fee of ten less his
	/// rating, at least one.
	/// </summary>
	public static LockResult PickLock(Party party, int level)
	{
		var thief = party.MostSkilled(Skill.Thief);
		if (thief is null) return LockResult.NoOne;
		// Level 10 or more is beyond every thief.
		if (level >= 10) return LockResult.FarBeyond;

		int rating = Math.Min(thief.Skills.Modified(Skill.Thief), 10);

		// the lock beyond his rating: how far beyond
		if (rating - 1 < level)
		{
			sbyte below = (sbyte)(level - rating);
			return below < 3 ? LockResult.Try : below < 6 ? LockResult.Pick : LockResult.Open;
		}

		// the fee, paid only when he can afford it
		int sore = Math.Max(10 - rating, 1);
		if (thief.Stats.Modified(Stat.Stamina) < sore) return LockResult.TooTired;
		thief.Stats.ChangeCurrent(Stat.Stamina, -sore);

		return LockResult.Picked;
	}

	/// <summary>
	/// Disarming a trap: the best Mechanic who can pay the fatigue fee
	/// makes a check on four times his Intelligence plus ten times his
	/// skill; the trap is disarmed when its level is nil or the check's
	/// result reaches it.
	/// </summary>
	public static bool Disarm(Party party, int level, IRandom random)
	{
		Character? hand = null;
		int graded = 0;
		foreach (var bearer in party.Members)
		{
			int rating = bearer.Skills.Modified(Skill.Mechanic);
			int sore = Math.Max(10 - rating, 1);     // the fatigue fee
			// Strictly greater, so a rating of 0 is never chosen and ties keep the earlier member;
			// only those who can pay the fee count.
			if (graded >= rating || sore > bearer.Stats.Modified(Stat.Stamina)) continue;

			hand = bearer;
			graded = rating;
		}

		if (hand is null) return false;

		// Intelligence 10 and skill 5 give a bonus of 90.
		int result = CheckAndPay(hand, (hand.Stats.Modified(Stat.Intelligence) * 4) + (graded * 10), Math.Max(10 - graded, 1), random);
		// A level-0 trap is disarmed even when the check fails, but the check is still made and
		// its stamina paid; a result of 0 means failure.
		return level == 0 || (result != 0 && result >= level);
	}

	/// <summary>A sprung trap's damage: the level times a D4 to each living member, at least one, off Endurance, never below one left.</summary>
	public static IReadOnlyList<(Character Member, int Damage)> TrapDamage(Party party, int level, IRandom random)
	{
		var hurt = new List<(Character, int)>();
		foreach (var member in party.Members.Where(m => !m.IsDead))
		{
			int burn = level * random.RollD(1, 4) >= 2 ? (short)(level * random.RollD(1, 4)) : 1;

			int stock = member.Stats.Modified(Stat.Endurance);
			// Endurance never drops below one: with 5 left and a burn of 8 the change is -4,
			// though 8 is reported.
			member.Stats.ChangeCurrent(Stat.Endurance, burn < stock ? -burn : 1 - stock);
			hurt.Add((member, burn));
		}

		return hurt;
	}

	/// <summary>The shared skill check: a D100 under the bonus, its margin graded in steps, and the stamina cost paid on success.</summary>
	internal static int CheckAndPay(Character member, int bonus, int cost, IRandom random)
	{
		// A task above 100 always passes the D100.
		ushort task = (ushort)bonus;

		int roll = random.RollD(1, 100);
		if (roll >= task) return 0;

		// the margin graded into steps
		int numbered = Party.SkillCheckStep((short)(task - roll));
		// Stamina is checked only after a passing roll; too little turns the success into 0 and
		// costs nothing.
		if (cost > member.Stats.Modified(Stat.Stamina)) return 0;

		member.DrainStamina(cost);
		return numbered;
	}
}
