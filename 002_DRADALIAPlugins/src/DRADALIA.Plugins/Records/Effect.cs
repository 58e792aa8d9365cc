/*
 * Describes what a spell does while active as a JSON-serializable record hierarchy.
 * System.Text.Json reads the "type" discriminator to pick the derived case, and the attributes map
 * each discriminator string to its record. Because unrecognized discriminators are ignored, an
 * unknown "type" falls back to the base Effect, which keeps only For. StatEffect and SkillEffect
 * pair a target record id with a Magnitude, which is evaluated per caster level elsewhere.
 */
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// One thing a spell does while active. JSON carries a <c>type</c> discriminator naming the case.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type", IgnoreUnrecognizedTypeDiscriminators = true)]
[JsonDerivedType(typeof(StatEffect), "stat")]
[JsonDerivedType(typeof(SkillEffect), "skill")]
[JsonDerivedType(typeof(ProtectionEffect), "protection")]
[JsonDerivedType(typeof(WardEffect), "ward")]
[JsonDerivedType(typeof(DamageEffect), "damage")]
[JsonDerivedType(typeof(DamagePerRoundEffect), "damagePerRound")]
[JsonDerivedType(typeof(PoisonEffect), "poison")]
[JsonDerivedType(typeof(HealPerRoundEffect), "healPerRound")]
[JsonDerivedType(typeof(HealEffect), "heal")]
[JsonDerivedType(typeof(ImmobiliseEffect), "immobilise")]
[JsonDerivedType(typeof(CharmEffect), "charm")]
[JsonDerivedType(typeof(FieldRadiusEffect), "fieldRadius")]
[JsonDerivedType(typeof(MoraleEffect), "morale")]
[JsonDerivedType(typeof(StaminaEffect), "stamina")]
[JsonDerivedType(typeof(WeatherEffect), "weather")]
[JsonDerivedType(typeof(CureEffect), "cure")]
[JsonDerivedType(typeof(DispelEffect), "dispel")]
[JsonDerivedType(typeof(PartOfDayEffect), "partOfDay")]
[JsonDerivedType(typeof(CheatDeathEffect), "cheatDeath")]
[JsonDerivedType(typeof(ReflectEffect), "reflect")]
[JsonDerivedType(typeof(DrainStatEffect), "drainStat")]
[JsonDerivedType(typeof(BanishEffect), "banish")]
[JsonDerivedType(typeof(FleeEffect), "flee")]
[JsonDerivedType(typeof(TeleportEffect), "teleport")]
[JsonDerivedType(typeof(SenseAuraEffect), "senseAura")]
[JsonDerivedType(typeof(RevealPhaseEffect), "revealPhase")]
[JsonDerivedType(typeof(BlastEffect), "blast")]
[JsonDerivedType(typeof(CorrodeEffect), "corrode")]
[JsonDerivedType(typeof(LuaEffect), "lua")]
public record Effect
	{
	// Unordered properties default to order 0, so order 1 writes For after the case's own fields.
	// For StatEffect, the output is type, then Stat and Amount, then For.
	[JsonPropertyOrder(1)]
	public EffectFor For { get; init; }
	}

/// <summary>
/// Changes a stat by <see cref="Amount"/> for the spell's duration.
/// </summary>
public sealed record StatEffect(
	RecordId  Stat,
	Magnitude Amount
	) : Effect;

/// <summary>
/// Changes a skill by <see cref="Amount"/> for the spell's duration.
/// </summary>
public sealed record SkillEffect(
	RecordId  Skill,
	Magnitude Amount
	) : Effect;
