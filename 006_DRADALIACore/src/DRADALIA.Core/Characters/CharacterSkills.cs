using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// <summary>One character's twenty-four skill levels, and what they cost and cap at.</summary>
public sealed class CharacterSkills
{
	/// <summary>The level of a skill the character can't learn.</summary>
	public const int CantLearn = -1;

	public CharacterSkills(CharacterRules rules, IReadOnlyList<int?> levels)
	{
		if (levels.Count != SkillId.Count)
			throw new ArgumentException($"There are {SkillId.Count} skills, weapon skills and the shield.", nameof(levels));

		_rules = rules;

		for (var i = 0; i < SkillId.Count; i++)
		{
			_base[i] = unchecked((sbyte)(levels[i] ?? CantLearn));
			_modified[i] = Math.Max(_base[i], (sbyte)0);
		}
	}


	private readonly CharacterRules _rules;
	private readonly sbyte[] _base = new sbyte[SkillId.Count];
	private readonly sbyte[] _modified = new sbyte[SkillId.Count];


	/// <summary>A skill's trained level, which can sit above the cap its rules give.</summary>
	public int RawBase(SkillId skill) => _base[skill.Slot];

	/// <summary>A skill's modified level, which can go above the cap its rules give.</summary>
	public int RawModified(SkillId skill) => _modified[skill.Slot];

	/// <summary>A skill's trained level, worked from the rules: none when the character can't learn it, capped at its base cap.</summary>
	public int Base(SkillId skill) => Math.Min(_base[skill.Slot], _rules[skill].BaseCap);

	/// <summary>A skill's modified level, worked from the rules: none when the character can't learn it, capped at its cap.</summary>
	public int Modified(SkillId skill) => Math.Clamp(_modified[skill.Slot], 0, _rules[skill].Cap);

	/// <summary>Whether the character can learn a skill, which the save decides and no rule changes.</summary>
	public bool CanLearn(SkillId skill) => _base[skill.Slot] != CantLearn;

	/// <summary>The skills the character has some of, in column order.</summary>
	public IEnumerable<SkillId> Learnt => SkillId.All.Where(s => Base(s) > 0);

	/// <summary>Whether a skill is at the trained level its rules allow.</summary>
	public bool IsCapped(SkillId skill) => _rules[skill].BaseCap <= _base[skill.Slot];

	/// <summary>
	/// What raising a skill one level of training costs, in whatever the plugins say it costs:
	/// a square of the level being trained to, times the skill's training cost.
	/// </summary>
	public int TrainingCost(SkillId skill) => CharacterRules.TrainingCost(
		_base[skill.Slot],
		_rules[skill].TrainingCost
	);

	/// <summary>
	/// Trains a skill by an amount, capped the way that skill's rules say.
	/// A skill the character can't learn doesn't move.
	/// </summary>
	public void Train(SkillId skill, int amount)
	{
		var i = skill.Slot;
		var cap = _rules[skill].BaseCap;
		var before = (sbyte)Math.Min(_base[i], cap);

		if (before == CantLearn) return;

		if (_base[i] + (sbyte)amount > cap)
			amount = (sbyte)(cap - _base[i]);

		_base[i] = unchecked((sbyte)(_base[i] + (sbyte)amount));

		var after = (sbyte)Math.Min(_base[i], cap);
		Modify(skill, (sbyte)(after - before));
	}

	/// <summary>
	/// Adds to a skill's modified level.
	/// A skill the character can't learn doesn't move, as with training.
	/// </summary>
	public void Modify(SkillId skill, int amount)
	{
		if (_base[skill.Slot] >= 0)
			_modified[skill.Slot] = unchecked((sbyte)(_modified[skill.Slot] + (sbyte)amount));
	}
}
