using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// <summary>
/// Which of the 24 skill columns this is, in a save or a character's sheet: twelve skills, eleven
/// weapon skills, and the shield. It says nothing about whether the rules add such a column.
/// </summary>
public readonly record struct SkillId(
	int Slot
)
{
	/// <summary>The number of columns a character has, weapon skills and the shield included.</summary>
	public const int Count = 24;

	/// <summary>The shield skill, which sits past the weapon skills.</summary>
	public static SkillId Shield => new(Count - 1);


	public static implicit operator SkillId(Skill skill) => new((int)skill);

	public static implicit operator SkillId(WeaponClass weapon) => new(12 + (int)weapon);


	/// <summary>Whether it's one of the twelve ordinary skills, rather than a weapon skill or the shield.</summary>
	public bool IsSkill => Slot < 12;

	/// <summary>Whether it's one of the eleven weapon skills.</summary>
	public bool IsWeapon => Slot >= 12 && Slot < Count - 1;

	/// <summary>Whether it's the shield skill.</summary>
	public bool IsShield => Slot == Count - 1;


	/// <summary>The ordinary skill, if this is one of those.</summary>
	public Skill Skill
	{
		get
		{
			if (!IsSkill) throw new InvalidOperationException($"{this} isn't a skill.");

			return (Skill)Slot;
		}
	}

	/// <summary>The weapon skill, if this is one of those.</summary>
	public WeaponClass Weapon
	{
		get
		{
			if (!IsWeapon) throw new InvalidOperationException($"{this} isn't a weapon skill.");

			return (WeaponClass)(Slot - 12);
		}
	}

	/// <summary>The record a plugin gives this skill.</summary>
	public RecordId Record => IsSkill
		? RecordId.Decimal("skill", Slot)
		: RecordId.Decimal("weaponskill", Slot - 12);

	/// <summary>All twenty-four columns, in save order.</summary>
	public static IEnumerable<SkillId> All => Enumerable.Range(0, Count).Select(s => new SkillId(s));


	/// <summary>Which column a skill record is, whether a plugin wrote <c>skill/4</c> or <c>weaponskill/2</c>.</summary>
	public static SkillId FromRecord(RecordId record) => record.Type switch
	{
		"skill" => new SkillId(int.Parse(record.Key)),
		"weaponskill" => new SkillId(12 + int.Parse(record.Key)),

		_ => throw new ArgumentException($"{record} isn't a skill.", nameof(record)),
	};


	/// <summary>The name of the skill, the weapon, or <c>"Shield"</c>.</summary>
	public override string ToString() => IsSkill
		? Skill.ToString()
		: IsWeapon ? Weapon.ToString() : "Shield";
}
