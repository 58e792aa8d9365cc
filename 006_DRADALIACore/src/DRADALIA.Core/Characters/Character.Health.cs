using DRADALIA.Core.Combat;

namespace DRADALIA.Core.Characters;

public sealed partial class Character
{
	/// <summary>
	/// Damage drains the pools in this order. Mended runs the same pools the other way round.
	/// </summary>
	private static readonly Stat[] Wounded = [Stat.Stamina, Stat.Endurance, Stat.Level];
	private static readonly Stat[] Mended = [Stat.Level, Stat.Endurance, Stat.Stamina];

	/// <summary>
	/// A blow's damage off the health: out of stamina first, then endurance, then the level's
	/// current value, none below nothing. <paramref name="on"/> is the combatant hit, in a battle.
	/// </summary>
	public void TakeDamage(int amount, Combatant? on = null)
	{
		foreach (Stat stat in Wounded)
		{
			// A negative amount counts as none, and no stat goes below zero. For 10 against
			// stamina 4, endurance 3 and level 5, the blow takes 4, 3 and 3. Damage left after the
			// level is dropped.
			int taken = Math.Min(Math.Max(amount, 0), Stats.Modified(stat));
			Stats.ChangeCurrent(stat, -taken);
			amount -= taken;
		}
	}

	/// <summary>Health given back, the other way round: the level, endurance, then stamina, none past its natural value.</summary>
	public void Heal(int amount)
	{
		foreach (Stat stat in Mended)
		{
			// Only the gap up to the base is filled. A stat already at or over its base gets
			// nothing.
			int given = Math.Min(Math.Max(amount, 0), Math.Max(Stats.Base(stat) - Stats.Modified(stat), 0));
			Stats.ChangeCurrent(stat, given);
			amount -= given;
		}
	}
}
