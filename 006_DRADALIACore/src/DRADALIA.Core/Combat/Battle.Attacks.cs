/*
 * Runs the attack and turn side of a battle. Hit chances come from summed stats plus a chain of
 * truncating multipliers, and an attack rolls d100 against that chance, then applies damage,
 * resistance, skill training and combat log lines. Enemy AI picks where to move by building an
 * AiScores list for its style, scoring candidate cells and taking the top entry. Cell probing
 * temporarily vacates the mover's footprint and moves its Cell; every prober restores both and
 * clears TargetsA afterwards. The shared `_triesA` target set is rebuilt on each probe. EndTurn
 * resets per-turn state and calls Advance, which walks the turn order to the next combatant able
 * to act.
 */
using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using CharacterSheet = DRADALIA.Core.Characters.Character;

namespace DRADALIA.Core.Combat;

public sealed partial class Battle : DRADALIA.Core.Magic.IMagicHost
{
	/// <summary>
	/// Cleared by EndTurn; the setter is internal, so only the combat core changes it.
	/// </summary>
	public bool ActionActive
	{
		get;
		internal set;
	}

	/// <summary>
	/// Falls back to the world origin when no arena is set.
	/// </summary>
	public System.Numerics.Vector3 Origin => Arena?.Origin ?? System.Numerics.Vector3.Zero;

	/// <summary>
	/// Linear membership test over the rooted list.
	/// </summary>
	public bool Rooted(DRADALIA.Plugins.RecordId entity)
	{
		return System.Linq.Enumerable.Contains(_rooted, entity);
	}

	/// <summary>
	/// True when no living, active combatant on the other side is within this combatant's reach;
	/// Archer uses a false result to switch to melee.
	/// </summary>
	public bool FreeOfOpponents(Combatant combatant)
	{
		foreach (Combatant other in Combatants)
		{
			if (!object.ReferenceEquals(other, combatant) && !other.Sheet.IsDead && other.Active && other.Hostile != combatant.Hostile && combatant.IsWithinReach(this, other))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Adds the attacker's terms and subtracts the target's as shorts, then applies multipliers
	/// that each truncate toward zero, and finally floors the result at LeastChance.
	/// </summary>
	public int RangedChance(Combatant a, Combatant t, bool behind)
	{
		CharacterSheet attacker = a.Sheet;
		CharacterSheet target = t.Sheet;
		WeaponRecord weapon = WeaponOf(a);
		// The float distance is truncated to whole cells before the range penalty.
		byte distance = (byte)(int)System.Numerics.Vector2.Distance(a.Cell, t.Cell);
		short chance = (short)attacker.Stats.Modified(Stat.Intelligence);
		chance = (short)(chance + attacker.Stats.Modified(Stat.Dexterity));
		chance = (short)(chance + attacker.Stats.Base(Stat.Level));
		chance = (short)(chance + weapon.Hit);
		chance = (short)(chance + 6 * attacker.Skills.Modified(weapon.Class));
		chance = (short)(chance + 2 * attacker.Skills.Modified(DRADALIA.Core.Characters.Skill.Warrior));
		// Cells up to 6 carry no penalty, but 7 already costs 2 points (7 - 5) and 9 costs 4.
		if (distance > 6)
		{
			chance = (short)(chance - (distance - 5));
		}
		chance = (short)(chance - target.Stats.Base(Stat.Level));
		// An immobilised target gets no Dexterity or shield defence.
		if (!t.IsImmobilised)
		{
			chance = (short)(chance - 2 * target.Stats.Modified(Stat.Dexterity));
			chance = (short)(chance - ShieldDefence(target));
		}
		int scaled = (short)(chance + 20 * (behind ? 1 : 0));
		// This works with the later Moves check: a target with no moves left gets ×1.2 and one
		// with moves gets ×0.8, so a base of 50 becomes 60 or 40.
		if (t.Moves == 0)
		{
			scaled = (short)(int)(scaled * 1.2f);
		}
		if (target.Stats.Modified(Stat.Stamina) == 0)
		{
			scaled = (short)(int)(scaled * 1.15f);
		}
		// Each unit of height difference, target cell against attacker cell, moves the chance by
		// 5%; a difference of +2 turns 50 into 55, and -2 turns it into 45.
		scaled = (short)(int)(scaled * (HeightDifference(a, t) * 0.05f + 1f));
		if (attacker.Stats.Modified(Stat.Stamina) == 0)
		{
			scaled = (short)(int)(scaled * 0.9f);
		}
		// At a weather intensity of 1 the chance is cut by 30%, so 50 becomes 35.
		scaled = (short)(int)(scaled * (1f - Game.Weather.Intensity * 0.3f));
		if (PartOfDay == PartOfDay.Night)
		{
			scaled = (short)(int)(scaled * 0.7f);
		}
		if (t.Moves != 0)
		{
			scaled = (short)(int)(scaled * 0.8f);
		}
		scaled = AspectScale(attacker, scaled);
		scaled = DRADALIA.Core.Magic.Casting.TroubadourScale((short)scaled, TroubadourBonus, a.Hostile);
		// The floor comes after every multiplier, so even a large penalty stack leaves at least
		// LeastChance.
		return System.Math.Max((short)LeastChance, (short)scaled);
	}

	/// <summary>
	/// Arguments go to Grid as target cell first, then attacker cell, so the sign follows that
	/// order.
	/// </summary>
	private int HeightDifference(Combatant a, Combatant t)
	{
		return Grid.HeightDifference(ArenaGrid.CellOf(t.Cell.X), ArenaGrid.CellOf(t.Cell.Y), ArenaGrid.CellOf(a.Cell.X), ArenaGrid.CellOf(a.Cell.Y));
	}

	public AttackOutcome ResolveMelee(Combatant a, Combatant t)
	{
		return Resolve(a, t, ranged: false);
	}

	public AttackOutcome ResolveRanged(Combatant a, Combatant t)
	{
		return Resolve(a, t, ranged: true);
	}

	/// <summary>
	/// With no weapon this returns a default outcome, and nothing is logged or trained. Otherwise
	/// it rolls d100, AdjustRoll turns the roll into a margin using the Warrior skill, and
	/// AttackOutcome decides the hit and critical flags from these values.
	/// </summary>
	private AttackOutcome Resolve(Combatant a, Combatant t, bool ranged)
	{
		WeaponRecord weapon = WeaponOf(a);
		if (weapon == null)
		{
			return default;
		}
		Lcg combat = Game.Random.Combat;
		bool behind = IsBehind(a, t);
		int chance = (ranged ? RangedChance(a, t, behind) : MeleeChance(a, t, behind));
		int roll = combat.RollD(1, 100);
		int over = DRADALIA.Core.Magic.Casting.AdjustRoll(roll, chance, a.Sheet.Skills.Modified(DRADALIA.Core.Characters.Skill.Warrior), combat);
		int skill = a.Sheet.Skills.Modified(weapon.Class);
		// Training points fall as weapon skill rises: skill 0 gives 64, skill 2 gives 36, skill 5
		// gives 9, and skill 6 or more gives a flat 5.
		int points = ((skill >= 6) ? 5 : (byte)((8 - skill) * (8 - skill)));
		AttackOutcome result = new AttackOutcome(chance, roll, over, 0, behind);
		if (!result.Hit)
		{
			// A miss still gives a training roll at half the points, e.g. 36 >> 1 = 18.
			GainExperience(a, points >> 1, weapon.Class);
			LogMiss(a, t, ranged);
			return result;
		}
		// Only melee adds a Strength damage tier and the rear Thief bonus; ranged uses the bare
		// weapon dice.
		int damage = Damage(a, chance, over, t, ranged ? 0 : 1, ranged ? false : behind);
		if (!ranged)
		{
			GainExperience(a, points, weapon.Class);
		}
		string text = (result.Critical ? LineWith(CriticalLine, a, t) : LineWith(AttacksLine, a, t));
		Write(text);
		Lines.Queue(text);
		// A hit whose damage ends at 0, such as a full immunity, is logged with the miss lines.
		if (damage == 0)
		{
			LogMiss(a, t, ranged);
		}
		else
		{
			LogHpLoss(t, damage);
		}
		if (ranged)
		{
			GainExperience(a, points, weapon.Class);
		}
		result = result with { Damage = damage };
		return result;
	}

	/// <summary>
	/// Rolls (weapon dice + Strength tier × tiers)d6, then adds a step from the chance-minus-margin
	/// gap and the attacker's level, and subtracts the target's protection. Behind the target it
	/// also adds twice the Thief skill. The total is clamped to at least 1 before resistance, and
	/// any spell damage from Strike is added afterwards, unresisted.
	/// </summary>
	private int Damage(Combatant a, int chance, int adjusted, Combatant t, int tiers, bool behind)
	{
		WeaponRecord weapon = WeaponOf(a);
		// For example, 2 weapon dice plus tier 1 in melee rolls 3d6, while ranged rolls 2d6.
		sbyte count = (sbyte)(weapon.Damage + StrengthTier(a.Sheet.Stats.Modified(Stat.Strength)) * tiers);
		ushort roll = (ushort)Game.Random.Combat.RollD(count, 6);
		int step = Party.SkillCheckStep((short)(chance - adjusted));
		short total = (short)(roll + (step + a.Sheet.Stats.Base(Stat.Level) - Protection(t.Sheet, behind)));
		total = (short)(total + a.Sheet.Skills.Modified(DRADALIA.Core.Characters.Skill.Thief) * 2 * (behind ? 1 : 0));
		total = System.Math.Max((short)1, total);
		total = (short)ApplyResistance(t, total, weapon.DamageType);
		DRADALIA.Core.Magic.CastOutcome castOutcome = Strike(a, t);
		int magic = ((castOutcome?.Result == DRADALIA.Core.Magic.CastResult.Damage) ? castOutcome.Damage : 0);
		return (short)(magic + total);
	}

	/// <summary>
	/// Multiplies together every resistance for the element from the creature record and the
	/// equipment. With no match, damage passes through unchanged and the weakness hook is skipped.
	/// Two 0.5 entries give 0.25, so 10 damage becomes 2.
	/// </summary>
	public static int ApplyResistance(Combatant t, int damage, DRADALIA.Plugins.Records.Element element)
	{
		float? multiplier = null;
		foreach (DRADALIA.Plugins.Records.Resistance item in System.Linq.Enumerable.Concat(t.Sheet.Record.Resistances, t.Sheet.Equipment.Resistances))
		{
			if (item.Element == element)
			{
				multiplier = ((!multiplier.HasValue) ? item.Damage : (multiplier.Value * item.Damage));
			}
		}
		if (!multiplier.HasValue)
		{
			return damage;
		}
		float factor = multiplier.Value;
		short result = (short)(int)(damage * factor);
		// Any non-zero factor leaves at least 1 point, so 0.25 × 3 still deals 1; only a factor of
		// exactly 0 gives 0.
		if (factor != 0f && result < 1)
		{
			result = 1;
		}
		HitByWeakness(t, factor);
		return (result > 0) ? result : 0;
	}

	/// <summary>
	/// Only a multiplier above 1 against an AI with the Plays flag marks a check as due and records
	/// a recent hit; a null multiplier compares false.
	/// </summary>
	public static void HitByWeakness(Combatant t, float? multiplier)
	{
		if (multiplier > 1f && (t.Ai?.Flags.HasFlag(AiFlags.Plays) ?? false))
		{
			t.Ai.Flags |= AiFlags.CheckDue | AiFlags.HitLately;
		}
	}

	/// <summary>
	/// The roll is always drawn from the combat stream. The chance is 10% of the points, truncated:
	/// 36 points give 3%, 18 give 1%, and 5 points give 0, so skill 6 and above never trains here.
	/// </summary>
	private void GainExperience(Combatant a, int points, DRADALIA.Plugins.Records.WeaponClass weapon)
	{
		int roll = Game.Random.Combat.RollD(1, 100);
		if (roll <= (int)(points * 0.1f) % 256)
		{
			a.Sheet.Skills.Train(weapon, 1);
		}
	}

	/// <summary>
	/// Writes the attack line, then queues the miss wording for ranged attacks or the avoid wording
	/// for melee.
	/// </summary>
	private void LogMiss(Combatant a, Combatant t, bool ranged)
	{
		Write(LineWith(AttacksLine, a, t));
		Lines.Queue(ranged ? LineWith(MissesLine, a, t) : Line(AvoidsLine, t));
	}

	/// <summary>
	/// Damage below 2 uses the fixed one-point line; otherwise "%d" is replaced with the
	/// invariant-culture number, e.g. "7".
	/// </summary>
	private void LogHpLoss(Combatant t, int damage)
	{
		Lines.Queue((damage < 2) ? Line(LosesOneLine, t) : Line(LosesLine, t).Replace("%d", damage.ToString(System.Globalization.CultureInfo.InvariantCulture), System.StringComparison.Ordinal));
	}

	/// <summary>
	/// Fills the first "%s" with the first name, then searches again and fills the next with the
	/// second name; a template without "%s" comes back unchanged.
	/// </summary>
	private string LineWith(int offset, Combatant first, Combatant second)
	{
		string text = CombatText(offset);
		int index = text.IndexOf("%s", System.StringComparison.Ordinal);
		if (index >= 0)
		{
			text = string.Concat(System.MemoryExtensions.AsSpan(text, 0, index), System.MemoryExtensions.AsSpan(first.Sheet.Name), System.MemoryExtensions.AsSpan(text, index + 2));
		}
		index = text.IndexOf("%s", System.StringComparison.Ordinal);
		if (index >= 0)
		{
			text = string.Concat(System.MemoryExtensions.AsSpan(text, 0, index), System.MemoryExtensions.AsSpan(second.Sheet.Name), System.MemoryExtensions.AsSpan(text, index + 2));
		}
		return text;
	}

	/// <summary>
	/// Clears the AI target, then takes the top entry of the style's sorted list. The entry's
	/// combatant becomes the target, a non-zero Slot picks spell slot Slot - 1, and its cell goes
	/// through ShadowGoal. An empty list returns (0, 0) with no target.
	/// </summary>
	private (int X, int Z) RunStyle(EnemyAI ai)
	{
		AiScores aiScores = Style(ai);
		ai.Target = -1;
		if (aiScores.Count == 0)
		{
			return (X: 0, Z: 0);
		}
		AiScores.Entry entry = aiScores[0];
		if (entry.Combatant != null)
		{
			ai.Target = entry.Combatant.Slot;
		}
		if (entry.Slot != 0)
		{
			ai.Combatant.Spell = SlotChoice(entry.Slot - 1);
		}
		return ShadowGoal(ai, (entry.X, entry.Z));
	}

	/// <summary>
	/// Styles 5 to 10 first offer ChooseSpellOrAttack and fall back to a move picker only when it
	/// returns null. Any style outside the listed cases moves to the nearest opponent.
	/// </summary>
	private AiScores Style(EnemyAI ai)
	{
		int style = ai.Style;
		if (style >= 5 && style <= 10)
		{
			AiScores aiScores = ChooseSpellOrAttack(ai);
			if (aiScores != null)
			{
				return aiScores;
			}
			switch (style)
			{
			case 5:
				return Nearest(ai);
			case 8:
				return BestAttackCells(ai);
			case 7:
				return Archer(ai, boss: false);
			case 6:
				return CollectedAttackCells(ai, orOpponents: false);
			case 9:
				return CollectedAttackCells(ai, orOpponents: true);
			default:
				return Archer(ai, boss: true);
			}
		}
		switch (style)
		{
		case 0:
			return Nearest(ai);
		case 1:
		case 4:
			return BestAttackCells(ai);
		case 2:
			return NearestAttackCell(ai);
		case 3:
			return Archer(ai, boss: false);
		default:
			return Nearest(ai);
		}
	}

	/// <summary>
	/// Scores are distances with crowding added, so ascending order puts the closest, least crowded
	/// opponent first.
	/// </summary>
	private AiScores Nearest(EnemyAI ai)
	{
		AiScores aiScores = Opponents(ai);
		ScoreByDistance(ai, aiScores, crowded: true);
		aiScores.Sort(ascending: true, Game.Random.Sort);
		return aiScores;
	}

	/// <summary>
	/// Scores here are attack-cell quality, so the sort is descending.
	/// </summary>
	private AiScores BestAttackCells(EnemyAI ai)
	{
		AiScores aiScores = Opponents(ai);
		ScoreAttackCells(ai, aiScores, ai.Combatant.Action);
		aiScores.Sort(ascending: false, Game.Random.Sort);
		return aiScores;
	}

	/// <summary>
	/// Tries cells for the current action, then for the other action, recording the other kind as
	/// Wanted. If neither yields a cell, it falls back to the opponents' own cells.
	/// </summary>
	private AiScores NearestAttackCell(EnemyAI ai)
	{
		Combatant combatant = ai.Combatant;
		AiScores aiScores = CollectAttackCells(ai, combatant.Action);
		if (aiScores.Count == 0)
		{
			aiScores = CollectAttackCells(ai, (combatant.Action == CombatAction.Melee) ? CombatAction.Ranged : CombatAction.Melee);
			if (aiScores.Count == 0)
			{
				aiScores = Opponents(ai);
			}
			else
			{
				ai.Wanted = ((combatant.Action == CombatAction.Melee) ? AiKind.Ranged : AiKind.Melee);
			}
		}
		ScoreByDistance(ai, aiScores, crowded: true);
		aiScores.Sort(ascending: true, Game.Random.Sort);
		return aiScores;
	}

	/// <summary>
	/// Under threat it scores melee cells and wants melee. While set to melee it retreats to the
	/// farthest cell and wants ranged. Otherwise it collects cells that reach a target; with none,
	/// a non-boss moves to the nearest opponent and a boss retreats.
	/// </summary>
	private AiScores Archer(EnemyAI ai, bool boss)
	{
		Combatant combatant = ai.Combatant;
		if (!FreeOfOpponents(combatant))
		{
			AiScores meleeScores = CollectAttackCells(ai, CombatAction.Melee);
			ScoreAttackCells(ai, meleeScores, CombatAction.Melee);
			meleeScores.Sort(ascending: false, Game.Random.Sort);
			ai.Wanted = AiKind.Melee;
			return meleeScores;
		}
		if (combatant.Action == CombatAction.Melee)
		{
			AiScores opponents = Opponents(ai);
			FarthestCell(ai, opponents);
			ai.Wanted = AiKind.Ranged;
			return opponents;
		}
		AiScores reachScores = CollectAttackCellsByReach(ai);
		if (reachScores.Count == 0)
		{
			if (!boss)
			{
				return Nearest(ai);
			}
			reachScores = Opponents(ai);
			FarthestCell(ai, reachScores);
		}
		reachScores.Sort(ascending: true, Game.Random.Sort);
		// Reach entries score 0 when their cell lies within no listed target's radius, so after
		// the ascending sort a 0 at the top means a safe cell exists.
		bool unthreatened = reachScores.Count > 0 && reachScores[0].Score == 0;
		if (unthreatened)
		{
			reachScores.KeepBest();
		}
		ScoreByDistance(ai, reachScores, unthreatened || boss);
		// Unthreatened or boss lists sort by ascending distance score; otherwise the largest score
		// comes first.
		reachScores.Sort(unthreatened || boss, Game.Random.Sort);
		return reachScores;
	}

	/// <summary>
	/// With no attack cell, style 6 falls back to BestAttackCells while style 9 scores the
	/// opponents' own cells; either way melee is wanted.
	/// </summary>
	private AiScores CollectedAttackCells(EnemyAI ai, bool orOpponents)
	{
		CombatAction action = ai.Combatant.Action;
		AiScores aiScores = CollectAttackCells(ai, action);
		if (aiScores.Count == 0)
		{
			if (!orOpponents)
			{
				ai.Wanted = AiKind.Melee;
				return BestAttackCells(ai);
			}
			aiScores = Opponents(ai);
		}
		ScoreAttackCells(ai, aiScores, action);
		aiScores.Sort(ascending: false, Game.Random.Sort);
		ai.Wanted = AiKind.Melee;
		return aiScores;
	}

	private static bool IsOpponent(EnemyAI ai, Combatant p)
	{
		if (p != null && !p.Sheet.IsDead && p.Active)
		{
			return p.Hostile != ai.Combatant.Hostile;
		}
		return false;
	}

	/// <summary>
	/// One zero-scored entry per living, active opponent slot, at the opponent's cell.
	/// </summary>
	private AiScores Opponents(EnemyAI ai)
	{
		AiScores aiScores = new AiScores(InPlay);
		for (int i = 0; i < InPlay; i++)
		{
			if (IsOpponent(ai, _slots[i]))
			{
				var (x, z) = Cell8(_slots[i]);
				aiScores.Add(x, z, 0, 0, _slots[i]);
			}
		}
		return aiScores;
	}

	/// <summary>
	/// Danger is ignored once the leader is gone. Scores are kept in 0–255.
	/// </summary>
	private void ScoreByDistance(EnemyAI ai, AiScores scores, bool crowded)
	{
		int danger = (LeaderGone ? 0 : Danger);
		var (x, z) = Cell8(ai.Combatant);
		foreach (AiScores.Entry entry in scores.Entries)
		{
			entry.Score = ArenaGrid.Distance(x, z, entry.X, entry.Z) % 256;
			if (danger != 0)
			{
				entry.Score = AreaDanger(ai, entry.X, entry.Z, entry.Score, crowded, danger) % 256;
			}
		}
	}

	/// <summary>
	/// Each living combatant of the other side within the radius, active or not, adjusts the score
	/// by 5: crowded adds 5, otherwise 5 is taken away, stopping at 0. A score of 12 with two such
	/// combatants gives 22 crowded or 2 not.
	/// </summary>
	private int AreaDanger(EnemyAI ai, int x, int z, int score, bool crowded, int radius)
	{
		Combatant combatant = ai.Combatant;
		for (int i = 0; i < InPlay; i++)
		{
			if (i == combatant.Slot)
			{
				continue;
			}
			Combatant other = _slots[i];
			if (other == null || other.Sheet.IsDead || other.Hostile == combatant.Hostile)
			{
				continue;
			}
			var (otherX, otherZ) = Cell8(other);
			if (ArenaGrid.Distance(x, z, otherX, otherZ) <= radius)
			{
				if (crowded)
				{
					score = (score + 5) % 256;
				}
				else
				{
					if (score < 5)
					{
						return 0;
					}
					score -= 5;
				}
			}
		}
		return score;
	}

	/// <summary>
	/// Vacates the mover's own footprint so its current cells count as free, then moves Cell to
	/// each free cell within the radius and rebuilds the target set there. Each cell with any
	/// target is stored with its nearest candidate. If no candidate is closer than 255, slot 0 is
	/// used.
	/// </summary>
	private AiScores CollectAttackCells(EnemyAI ai, CombatAction action)
	{
		Combatant combatant = ai.Combatant;
		int radius = combatant.Radius;
		// Capacity is radius² × 4, kept to a multiple of 4; for example, radius 3 gives 36.
		AiScores aiScores = new AiScores(radius * radius * 4 & 65532);
		Vector2 cell = combatant.Cell;
		var (x, z) = Cell8(combatant);
		Grid.Vacate(x, z, combatant.Footprint);
		foreach (var (cellX, cellZ) in Square(x, z, radius))
		{
			if (ArenaGrid.Distance(cellX & 255, cellZ & 255, x, z) > radius || !Grid.IsFree(cellX, cellZ, combatant.Footprint))
			{
				continue;
			}
			combatant.Cell = new Vector2(cellX, cellZ);
			if (TryAttack(combatant, action).Selected == 0)
			{
				continue;
			}
			int nearest = 255;
			int nearestSlot = 0;
			for (int i = 0; i < InPlay; i++)
			{
				if (_triesA.IsCandidate(i))
				{
					var (targetX, targetZ) = Cell8(_slots[i]);
					int distance = ArenaGrid.Distance(cellX & 255, cellZ & 255, targetX, targetZ) & 255;
					if (distance < nearest)
					{
						nearestSlot = i;
						nearest = distance;
					}
				}
			}
			aiScores.Add(cellX, cellZ, 0, 0, _slots[nearestSlot]);
		}
		combatant.Cell = cell;
		Grid.Occupy(x, z, combatant.Footprint);
		TargetsA.Clear();
		return aiScores;
	}

	/// <summary>
	/// The returned set is shared and is overwritten by the next call.
	/// </summary>
	private TargetSet TryAttack(Combatant c, CombatAction action)
	{
		_triesA.RebuildAttack(this, c, action);
		return _triesA;
	}

	/// <summary>
	/// Keeps one entry per reachable target. The threat flag is 1 when the probe cell lies within
	/// the radius of any target already listed. An existing entry moves to a cell that is
	/// unthreatened while the entry was threatened, or to a cell closer to the target.
	/// </summary>
	private AiScores CollectAttackCellsByReach(EnemyAI ai)
	{
		Combatant combatant = ai.Combatant;
		int radius = combatant.Radius;
		AiScores aiScores = new AiScores(radius * radius * 4 & 65532);
		Vector2 cell = combatant.Cell;
		var (x, z) = Cell8(combatant);
		Grid.Vacate(x, z, combatant.Footprint);
		foreach (var (cellX, cellZ) in Square(x, z, radius))
		{
			if (ArenaGrid.Distance(cellX & 255, cellZ & 255, x, z) > radius || !Grid.IsFree(cellX, cellZ, combatant.Footprint))
			{
				continue;
			}
			combatant.Cell = new Vector2(cellX, cellZ);
			if (TryAttack(combatant, combatant.Action).Selected == 0)
			{
				continue;
			}
			for (int i = 0; i < InPlay; i++)
			{
				Combatant t;
				if (!_triesA.IsCandidate(i) || (t = _slots[i]) == null)
				{
					continue;
				}
				AiScores.Entry entry = System.Linq.Enumerable.FirstOrDefault(aiScores.Entries, (AiScores.Entry e) => e.Combatant == t);
				// This reads the mover's Cell, which at this point is the probe cell.
				int threatened = AnyScoredWithinRadius(ai, aiScores);
				var (targetX, targetZ) = Cell8(t);
				if (entry != null)
				{
					if (threatened == 0 && entry.Score != 0)
					{
						entry.X = cellX & 255;
					}
					else if (ArenaGrid.Distance(entry.X, entry.Z, targetX, targetZ) > ArenaGrid.Distance(cellX & 255, cellZ & 255, targetX, targetZ))
					{
						entry.X = cellX & 255;
					}
					else
					{
						continue;
					}
					entry.Z = cellZ & 255;
					entry.Score = threatened;
				}
				else
				{
					aiScores.Add(cellX, cellZ, 0, threatened, t);
				}
			}
		}
		Grid.Occupy(x, z, combatant.Footprint);
		combatant.Cell = cell;
		TargetsA.Clear();
		return aiScores;
	}

	private int AnyScoredWithinRadius(EnemyAI ai, AiScores scores)
	{
		Combatant combatant = ai.Combatant;
		foreach (AiScores.Entry entry in scores.Entries)
		{
			Combatant other = entry.Combatant;
			if (other == null)
			{
				continue;
			}
			// Radii are refreshed before comparing, so the test uses each target's current reach.
			other.UpdateRadius(this);
			if (System.Numerics.Vector2.Distance(combatant.Cell, other.Cell) <= other.Radius)
			{
				return 1;
			}
		}
		return 0;
	}

	/// <summary>
	/// For each target, probes free cells in a box around it, from its cell minus the mover's
	/// footprint to its cell plus its own footprint. The mover faces the target from each cell, and
	/// cells that cannot hit it are skipped. The entry's score acts as a threshold: only a
	/// higher-scoring cell replaces its coordinates.
	/// </summary>
	private void ScoreAttackCells(EnemyAI ai, AiScores scores, CombatAction action)
	{
		Combatant combatant = ai.Combatant;
		int danger = (LeaderGone ? 0 : Danger);
		Vector2 cell = combatant.Cell;
		var (x, z) = Cell8(combatant);
		int footprint = combatant.Footprint;
		Grid.Vacate(x, z, footprint);
		foreach (AiScores.Entry entry in scores.Entries)
		{
			Combatant target;
			if ((target = entry.Combatant) == null)
			{
				continue;
			}
			var (targetX, targetZ) = Cell8(target);
			WeaponRecord weapon = WeaponOf(target);
			bool targetRanged = weapon != null && weapon.Range != 0;
			int bestX = entry.X;
			int bestZ = entry.Z;
			for (int i = (sbyte)(targetZ - footprint); i <= targetZ + target.Footprint; i = (sbyte)(i + 1))
			{
				for (int j = (sbyte)(targetX - footprint); j <= targetX + target.Footprint; j = (sbyte)(j + 1))
				{
					if (!Grid.IsFree(j, i, footprint))
					{
						continue;
					}
					combatant.Cell = new Vector2(j, i);
					DirectionToward(combatant, targetX, targetZ);
					if (!TryAttack(combatant, action).IsCandidate(target.Slot))
					{
						continue;
					}
					// Bonuses are +25 for staying put, +20 for flanking and +50 when the height
					// difference is negative. Up to +15 comes from missing health, e.g. half
					// health gives 7, and a ranged target adds 10.
					int score = 0;
					if ((j & 255) == x && (i & 255) == z)
					{
						score += 25;
					}
					if (IsFlanking(combatant, target, targetX, targetZ))
					{
						score += 20;
					}
					if ((sbyte)Grid.HeightDifference(j & 255, i & 255, targetX, targetZ) < 0)
					{
						score += 50;
					}
					// The ratio is capped at 1, so a target above max HP adds nothing.
					float health = System.MathF.Min((float)target.Sheet.Hp / (float)target.Sheet.MaxHp, 1f);
					score += (int)((1f - health) * 15f);
					score &= 255;
					if (targetRanged)
					{
						score = (score + 10) & 255;
					}
					if (danger != 0)
					{
						score = AreaDanger(ai, j & 255, i & 255, score, crowded: false, danger);
					}
					if (entry.Score < score)
					{
						entry.Score = score;
						bestX = j & 255;
						bestZ = i & 255;
					}
				}
			}
			entry.X = bestX;
			entry.Z = bestZ;
		}
		Grid.Occupy(x, z, footprint);
		combatant.Cell = cell;
		TargetsA.Clear();
	}

	/// <summary>
	/// Picks the free reachable cell with the largest summed distance to every listed combatant.
	/// That cell is written into the first entry, and its combatant is cleared so that RunStyle
	/// sets no target. If no cell scores above 0, the result is (0, 0).
	/// </summary>
	private void FarthestCell(EnemyAI ai, AiScores scores)
	{
		Combatant combatant = ai.Combatant;
		int radius = combatant.Radius;
		var (x, z) = Cell8(combatant);
		Grid.Vacate(x, z, combatant.Footprint);
		(int X, int Z) result = (0, 0);
		int farthest = 0;
		foreach (var (cellX, cellZ) in Square(x, z, radius))
		{
			if (ArenaGrid.Distance(cellX & 255, cellZ & 255, x, z) <= radius && Grid.IsFree(cellX, cellZ, combatant.Footprint))
			{
				int total = 0;
				foreach (AiScores.Entry entry in scores.Entries)
				{
					Combatant other;
					if ((other = entry.Combatant) == null)
					{
						continue;
					}
					var (otherX, otherZ) = Cell8(other);
					total = (ushort)(total + ArenaGrid.Distance(cellX & 255, cellZ & 255, otherX, otherZ));
				}
				if (farthest < total)
				{
					result = (X: cellX & 255, Z: cellZ & 255);
					farthest = total;
				}
			}
		}
		if (scores.Count > 0)
		{
			AiScores.Entry first = scores[0];
			first.X = result.X;
			first.Z = result.Z;
			first.Combatant = null;
		}
		Grid.Occupy(x, z, combatant.Footprint);
		TargetsA.Clear();
	}

	/// <summary>
	/// Yields (2r + 1)² cells row by row. The loop counters are cast to sbyte, so cells near the
	/// origin can be negative, and callers mask with &amp; 255 where they need grid coordinates.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<(int X, int Z)> Square(int cx, int cz, int r)
	{
		for (int z = (sbyte)(cz - r); z <= cz + r; z = (sbyte)(z + 1))
		{
			for (int x = (sbyte)(cx - r); x <= cx + r; x = (sbyte)(x + 1))
			{
				yield return (x, z);
			}
		}
	}

	/// <summary>
	/// Facing stays unchanged when the target shares the cell.
	/// </summary>
	private static void DirectionToward(Combatant c, int tx, int tz)
	{
		var (x, z) = Cell8(c);
		if (x != (tx & 255) || z != (tz & 255))
		{
			c.Direction = ArenaGrid.DirectionTo(x, z, tx, tz);
		}
	}

	internal static bool IsFlanking(Combatant c, Combatant t, int tx, int tz)
	{
		var (mx, mz) = Cell8(c);
		return IsFlanking(mx, mz, c.Direction, tx, tz, t.Direction);
	}

	/// <summary>
	/// Flanking needs the mover to stand in the region behind the target's facing, 0 to 7, and to
	/// face straight at it. With target direction 0, any dz &gt; 0 counts; the same cell never
	/// does.
	/// </summary>
	internal static bool IsFlanking(int mx, int mz, int direction, int tx, int tz, int targetDirection)
	{
		sbyte dx = (sbyte)(mx - tx);
		sbyte dz = (sbyte)(mz - tz);
		if (dx == 0 && dz == 0)
		{
			return false;
		}
		bool behind = targetDirection switch
		{
			0 => dz > 0, 
			1 => dx <= 0 && dz >= 0, 
			2 => dx < 0, 
			3 => dx <= 0 && dz <= 0, 
			4 => dz < 0, 
			5 => dx >= 0 && dz <= 0, 
			6 => dx > 0, 
			7 => dx >= 0 && dz >= 0, 
			_ => false, 
		};
		if (behind)
		{
			return direction == ArenaGrid.DirectionTo(mx, mz, tx, tz);
		}
		return false;
	}

	/// <summary>
	/// States 9 to 11 (the unsigned subtraction rejects anything below 9), TargetThrown and
	/// TroubadourPrompt are cancelled. During an ordinary turn, a combatant that is not Controlled
	/// ends its turn only when no fade runs and the stick is centred.
	/// </summary>
	public bool Skip()
	{
		if ((uint)(State - 9) <= 2u || State == CombatState.TargetThrown || State == CombatState.TroubadourPrompt)
		{
			return Cancel();
		}
		if (State == CombatState.Turn && !Fade.Fading && Current is { Controlled: false } combatant && _stickCentred)
		{
			EndTurn(combatant);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Resets per-turn camera, menu, aura, path, cast margin and Acted flag, and settles any spent
	/// or held item before the state returns to Turn. A last target that has died is forgotten, so
	/// later logic never aims at a corpse.
	/// </summary>
	public void EndTurn(Combatant combatant)
	{
		CombatCamera.Reset();
		Menu = null;
		Aura = null;
		combatant.Ai?.ClearTarget();
		combatant.Body.ClearPath();
		combatant.CastMargin = -1;
		combatant.Flags &= ~CombatantFlags.Acted;
		SpendItem(combatant);
		combatant.RevertAction(Game?.Party.Inventory, _rules);
		StowHeldItem(combatant);
		State = CombatState.Turn;
		ActionActive = false;
		if (!combatant.Sheet.IsDead && !combatant.Gone && !combatant.Freed)
		{
			combatant.Body.Request = 0;
		}
		if (combatant.LastTarget >= 0 && _slots[combatant.LastTarget]?.Sheet?.IsDead == true)
		{
			combatant.LastTarget = -1;
		}
		Advance();
	}

	/// <summary>
	/// Does nothing after victory or defeat, and a dead first party slot loses the battle. The loop
	/// then steps through the turn order, letting EndRound close a finished round. It flees when
	/// the second active count is zero while a friendly living combatant has gone. Empty, dead,
	/// inactive or gone entries are skipped until one can act.
	/// </summary>
	private void Advance()
	{
		if (State == CombatState.Victory || State == CombatState.Defeat)
		{
			return;
		}
		if (Game.Party.Slots[0] is { IsDead: true })
		{
			Lose();
			return;
		}
		Combatant combatant;
		if ((combatant = Current) != null && !combatant.Sheet.IsDead && !combatant.Gone && !combatant.Freed)
		{
			combatant.Body.Field = null;
		}
		while (true)
		{
			Order.Now++;
			if (Order.Now >= Order.Turns.Count && EndRound())
			{
				break;
			}
			(int, int, int) counts = (ActiveCounts = CountActive());
			if (counts.Item2 == 0 && System.Linq.Enumerable.Any(Combatants, (Combatant c) => !c.Hostile && c.Gone && !c.Sheet.IsDead))
			{
				EndAs(BattleOutcome.Fled, CombatState.LeaveFled);
				break;
			}
			// While reserve enemies remain to enter, the first and third counts are raised by one
			// before CheckEnd sees them.
			if (ReserveWaits)
			{
				counts = (counts.Item1 + 1, counts.Item2, counts.Item3 + 1);
			}
			if (CheckEnd(counts))
			{
				break;
			}
			// Stops if EndRound left the index past the list.
			if (Order.Now >= Order.Turns.Count)
			{
				break;
			}
			Combatant next = _slots[Order.Turns[Order.Now]];
			if (next == null)
			{
				continue;
			}
			Current = next;
			next.UpdateRadius(this);
			next.SaveStartPosition();
			next.UpdateActive(this);
			if (!next.Sheet.IsDead && next.Active && !next.Gone)
			{
				FocusOn(next);
				// Every combatant that is not Freed is resynced and has its per-turn heal and
				// damage tallies zeroed before the new turn begins.
				foreach (Combatant item in System.Linq.Enumerable.Where(Combatants, (Combatant c) => !c.Freed))
				{
					item.SyncFromBody(this);
					item.Healed = 0;
					item.Damage = 0;
				}
				BeginTurn(next);
				Game.AdvanceTurn();
				// The reinforcements-fled notice is shown once, then its flag is cleared.
				if (_reinforcementsFled)
				{
					_reinforcementsFled = false;
					Lines.HoldOn(CombatText(ReinforcementsFleeLine));
				}
				break;
			}
		}
	}

	/// <summary>
	/// Compares the next reserve index against the enemy list, capped at MaxEnemies.
	/// </summary>
	private bool ReserveWaits => NextReserve < System.Math.Min(Enemies.Count, MaxEnemies);

	/// <summary>
	/// Points the camera and ring at the current combatant and places its field; target rebuilding
	/// happens only when it is not Controlled.
	/// </summary>
	private void StartFirstTurn()
	{
		Combatant combatant = Current;
		if (combatant == null)
		{
			return;
		}
		CameraOwner = combatant;
		Write(Line(BeginsAction, combatant));
		Ring.Update(this, combatant);
		combatant.PlaceField(this);
		if (!combatant.Controlled)
		{
			RebuildTargets(combatant);
		}
	}

	/// <summary>
	/// A Controlled combatant hands over to the AI state without reading input. Otherwise the
	/// camera orbits or follows, and the body drives along the camera's view. The centred-stick
	/// flag stored here is what Skip checks.
	/// </summary>
	private void InputTurn(DRADALIA.Core.Trek.PlayerInput input)
	{
		Combatant combatant = Current;
		if (combatant == null)
		{
			return;
		}
		if (combatant.Controlled)
		{
			State = CombatState.AI;
			return;
		}
		DRADALIA.Core.Movement.Body body = combatant.Body;
		if (input.Orbit)
		{
			Camera.Orbit(body.Sphere.Position, input.OrbitStick, input.Free && input.Pushed);
		}
		else
		{
			Camera.Follow();
		}
		if (!input.Locked && !input.Pushed)
		{
			Camera.Anchor(body.Sphere.Position);
		}
		body.Drive(input.Move, Camera.LookXZ);
		combatant.UpdateFromBody(this);
		_stickCentred = input.Stick == System.Numerics.Vector2.Zero;
		_orbiting = input.Orbit;
		FollowNearShadow(combatant);
	}
}
