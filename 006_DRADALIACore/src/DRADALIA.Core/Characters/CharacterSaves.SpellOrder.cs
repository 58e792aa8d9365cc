using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

public sealed partial class CharacterSaves
{
	/// <summary>
	/// The order a character's spells are kept in, as the original keeps them by slot: the
	/// unschooled spells, then the character's own school's, and for Alaron the other schools
	/// after, school by school; each in slot order, a spell without a slot last.
	/// </summary>
	public static IReadOnlyList<LearnedSpell> SpellOrder(IEnumerable<LearnedSpell> spells, MagicSchool school, bool alaron) =>
	[
		.. spells
			.OrderBy(s => s.Spell.School == MagicSchool.None ? 0 : s.Spell.School == school ? 1 : 2)
			.ThenBy(s => alaron ? (int)s.Spell.School : 0)
			.ThenBy(s => s.Spell.Position ?? int.MaxValue),
	];
}
