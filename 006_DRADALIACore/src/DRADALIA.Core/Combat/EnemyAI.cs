using System;
using System.Linq;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The combat state of a hostile combatant: its eight action slots — five spells, then the spells of its armour,
/// shield and weapon — the style and kind its turns fall to, its morale, flags and path.
/// </summary>
public sealed class EnemyAI
{
	public const int ActionSlots = 8;

	public const int FlightTurns = 4;

	public const int Fearless = 12;

	/// <summary>The style of its turns, chosen from what it wields and knows.</summary>
	public int Style { get; internal set; }

	public int Morale { get; internal set; }

	/// <summary>The spare item handed in when it was set up.</summary>
	public ItemInstance? Spare { get; internal set; }

	/// <summary>The combatant this AI drives.</summary>
	public Combatant Combatant { get; }

	/// <summary>What the enemy uses a turn as, from what it wields at the start.</summary>
	public AiKind Kind { get; internal set; }

	/// <summary>The kind it is set to fight as; it starts as <see cref="Kind"/>.</summary>
	public AiKind Wanted { get; internal set; }

	/// <summary>What the enemy fights on; fleeing among them is read by <see cref="IsFleeing"/>.</summary>
	public AiFlags Flags { get; internal set; } = AiFlags.Plays;

	/// <summary>The target it is on, -1 for none.</summary>
	public int Target { get; internal set; } = -1;

	public int FlightLeft { get; internal set; }

	/// <summary>Its place along its path, -1 when it has none.</summary>
	public int PathPlace { get; internal set; } = -1;

	public int PathLength { get; internal set; }

	/// <summary>
	/// Only a hostile combatant counts as fleeing, whatever its flags hold.
	/// </summary>
	public bool IsFleeing => Combatant.Hostile && Flags.HasFlag(AiFlags.Fleeing);

	/// <summary>The spell actions the enemy can take: five spells, then its armour's, shield's and weapon's.</summary>
	public RecordId?[] Slots { get; } = new RecordId?[ActionSlots];

	public bool HasSpells => Slots.Any(s => s is not null);

	/// <summary>Sets up the AI for a combatant from its spells, what it wears and wields, and its intelligence.</summary>
	public static EnemyAI Init(Combatant combatant, ItemInstance? spare, Func<WeaponRecord, bool> closeRange, bool boss)
	{
		// The record's morale is narrowed to a signed byte, so a stored value over 127 wraps to a
		// negative morale.
		var ai = new EnemyAI(combatant) { Spare = spare, Morale = (sbyte)combatant.Sheet.Record.Morale };

		var sheet = combatant.Sheet;
		// Slots 0 to 4 take the sheet's first five spells; slots past its count stay empty.
		for (int i = 0; i < 5; i++)
			ai.Slots[i] = i < sheet.Spells.Count ? sheet.Spells[i].Spell.Id : null;

		ai.Slots[5] = WornSpell(sheet.Equipment.Armor);
		ai.Slots[6] = WornSpell(sheet.Equipment.Shield);

		// Intelligence 15 or better picks the better style.
		bool clever = sheet.Stats.Base(Stat.Intelligence) >= 15;

		var weapon = sheet.Equipment.Weapon?.Item.Weapon;
		if (weapon is null)
		{
			ai.Style = 5;
			ai.Kind = AiKind.Caster;
		}
		else
		{
			ai.Slots[7] = WornSpell(sheet.Equipment.Weapon);
			// Read after slot 7 is filled, so a weapon's own spell alone is enough to make a
			// caster.
			bool hasSpells = ai.HasSpells;
			// Melee: any spell gives style 6, or 9 for a boss; without spells, intelligence picks
			// 1 over 0.
			if (weapon.Range == 0) { ai.Style = hasSpells ? (boss ? 9 : 6) : (clever ? 1 : 0); ai.Kind = hasSpells ? AiKind.Caster : AiKind.Melee; }
			else { bool close = closeRange(weapon); ai.Style = hasSpells ? (boss ? 10 : close ? 8 : 7) : (close ? 4 : clever ? 3 : 2); ai.Kind = hasSpells ? AiKind.Caster : AiKind.Ranged; }
		}

		ai.Wanted = ai.Kind;
		return ai;
	}

	/// <summary>
	/// Dropping the target drops the path to it as well.
	/// </summary>
	public void ClearTarget() { Target = -1; PathPlace = -1; PathLength = 0; }

	/// <summary>A worn item's imbued spell.</summary>
	internal static RecordId? WornSpell(ItemInstance? item) =>
		item?.Item.Bonuses.Spell?.Spell;

	private EnemyAI(Combatant combatant) => Combatant = combatant;
}
