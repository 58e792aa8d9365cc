using DRADALIA.Core.Magic;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// <summary>The rules a character is worked out from, as the plugins stack them.</summary>
public sealed class CharacterRules
{
	public const int StatCount = 7;

	public CharacterRules(IReadOnlyList<StatRecord> stats, IReadOnlyList<SkillRecord> skills, ProgressionRecord progression)
	{
		if (stats.Count != StatCount)
			throw new ArgumentException($"There are {StatCount} stats, Intelligence to Level.", nameof(stats));

		if (skills.Count != SkillId.Count)
			throw new ArgumentException($"There are {SkillId.Count} skills, weapon skills and the shield.", nameof(skills));

		if (progression.Levels is not [0, ..])
			throw new ArgumentException("Level 0 starts at 0 experience.", nameof(progression));

		Stats = stats;
		Skills = skills;
		Progression = progression;
	}


	/// <summary>The seven stats, Intelligence to Level.</summary>
	public IReadOnlyList<StatRecord> Stats { get; }

	/// <summary>The twenty-four skills, weapon skills and the shield included.</summary>
	public IReadOnlyList<SkillRecord> Skills { get; }

	/// <summary>What level a character is, what a level is worth, and what training costs.</summary>
	public ProgressionRecord Progression { get; }

	/// <summary>The magic rules, for what a character knows and what each spell's power is worked out from.</summary>
	public required MagicRules Magic { get; init; }


	/// <summary>One stat's base and cap.</summary>
	public StatRecord this[Stat stat] => Stats[(int)stat];

	/// <summary>One skill's base and cap.</summary>
	public SkillRecord this[SkillId skill] => Skills[skill.Slot];

	/// <summary>What training costs for one character.</summary>
	public TrainingPrices Training => Progression.Training;


	/// <summary>The rules plugins.</summary>
	public static CharacterRules From(PluginSet plugins)
	{
		var stats = new List<StatRecord>();
		stats.AddRange(Enumerable.Range(0, StatCount).Select(s => plugins.Get<StatRecord>(StatId.Record((Stat)s))));

		var skills = new List<SkillRecord>();
		skills.AddRange(SkillId.All.Select(s => plugins.Get<SkillRecord>(s.Record)));


		return new CharacterRules(stats, skills, plugins.Singleton<ProgressionRecord>())
		{
			Magic = MagicRules.From(plugins),
		};
	}


	/// <summary>The level an experience total is, counting below the first threshold as level 0.</summary>
	public int LevelFor(uint exp)
	{
		var levels = Progression.Levels;

		for (var i = 0; i < levels.Count; i++)
			if (exp < (uint)levels[i]) return (ushort)(i - 1);

		return levels.Count - 1;
	}

	/// <summary>
	/// The experience needed for the next level, or <c>null</c> when a character is at the highest
	/// one a plugin lets them reach.
	/// </summary>
	public uint? NextLevelExp(uint exp)
	{
		var level = (ushort)(LevelFor(exp) + 1);

		return level >= Progression.Levels.Count ? null : (uint)Progression.Levels[level];
	}

	/// <summary>
	/// What training from <paramref name="level"/> to the next one costs, in whatever the plugins say
	/// training costs: a skill's cost per square of the level being trained to.
	/// </summary>
	public static int TrainingCost(int level, int cost) => (level + 1) * (level + 1) * cost;

	/// <summary>What a level of training from the town costs in gold, when the town allows it.</summary>
	public int GoldPrice(int level) => (byte)level == 0
		? Training.FirstLevelGold
		: ((byte)level + 1) * Training.GoldPerLevel;
}
