using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Characters;

public sealed partial class Character
{
	private readonly List<LearnedSpell> _spells;
	private ActiveEffect[]? _spellEffects;
	private ActiveEffect[]? _potionEffects;

	/// <summary>
	/// Items carried spare beyond those worn or wielded.
	/// </summary>
	public List<Item> Spares { get; } = new();

	private Character(EntityRecord record, Func<RecordId, bool>? flags, CharacterRules rules, CharacterStats stats,
		CharacterSkills skills, List<LearnedSpell> spells)
	{
		Record = record;
		// Name can be changed later, while RecordName keeps the record's own name.
		Name = RecordName = record.Name;
		Rules = rules;
		Stats = stats;
		Skills = skills;
		_spells = spells;
		// A record either has its true name, or gets it once its flag is set.
		TrueName = record.TrueName || (record.TrueNameFlag is { } flag && flags?.Invoke(flag) == true);
		// Protection and damage are kept to a byte.
		Protection = (byte)record.Protection;
		// The value is cut to its low byte: a record value of 300 becomes 44.
		Damage = (byte)record.Damage;
		Equipment = new Equipment(this);
	}

	public EntityRecord Record { get; }

	public RecordId Entity => Record.Id;

	public string Name { get; set; }

	public string RecordName { get; }

	public CharacterRules Rules { get; }

	public CharacterStats Stats { get; }

	public CharacterSkills Skills { get; }

	public Equipment Equipment { get; }

	public RecordId? SoleWeapon => Record.SoleWeapon;

	public Aspect Aspect => Record.Aspect;

	public MagicSchool School => Record.School;

	public bool TrueName { get; set; }

	public bool Heavy => Record.Heavy;

	public int Protection { get; set; }

	public int Damage { get; set; }

	public uint TotalExp { get; set; }

	public uint SpendableExp { get; set; }

	public IReadOnlyList<LearnedSpell> Spells => _spells;

	/// <summary>
	/// Builds the character a record stands for, equipping it from the
	/// catalog when one is given.
	/// </summary>
	public static Character Create(EntityRecord entity, CharacterRules rules, Func<RecordId, SpellRecord> spells,
		Func<RecordId, bool>? flags = null, ItemCatalog? items = null)
	{
		var a = entity.Attributes;
		var stats = new CharacterStats(rules, new[] { a.Intelligence, a.Willpower, a.Dexterity, a.Endurance,
			a.Strength, a.Stamina, entity.Level });
		var skills = new CharacterSkills(rules, SkillLevels(entity));
		var character = new Character(entity, flags, rules, stats, skills,
			entity.Spells.Select(s => new LearnedSpell(spells(s.Spell), s.Level)).ToList());
		if (items != null)
		{
			if (entity.Armor is { } armor)
				character.Equipment.EquipArmor(new ItemInstance(items[armor]));
			if (entity.Shield is { } shield)
				character.Equipment.EquipShield(new ItemInstance(items[shield]));
		}
		// The experience threshold of the character's level, from the curve's
		// own list.
		character.TotalExp = (uint)rules.Progression.Levels[Math.Min(stats.Base(Stat.Level),
			rules.Progression.Levels.Count - 1)];
		// The first weapon takes the hand, the rest are spare.
		if (items != null)
			foreach (var item in entity.Weapons.OfType<RecordId>().Select(w => items[w]))
			{
				// Only the first weapon resolved is equipped. OfType drops empty weapon entries
				// before the lookup.
				if (character.Equipment.Weapon == null)
					character.Equipment.EquipWeapon(new ItemInstance(item));
				else
					character.Spares.Add(item);
			}
		return character;
	}

	/// <summary>
	/// Restores a character from its saved form, as it was; nothing is rolled
	/// up a second time.
	/// </summary>
	public static Character Restore(EntityRecord entity, CharacterRules rules, CharacterStats stats,
		CharacterSkills skills, IEnumerable<LearnedSpell> spells, Func<RecordId, bool>? flags = null) =>
		new Character(entity, flags, rules, stats, skills, spells.ToList());

	/// <summary>
	/// The skill levels a record stands for, slot by slot.
	/// </summary>
	public static int?[] SkillLevels(EntityRecord entity) =>
		SkillSlots.ToArray(entity.Skills, entity.WeaponSkills, entity.ShieldSkill);

	/// <summary>
	/// The base level, not the current value that damage lowers.
	/// </summary>
	public int Level => Stats.Base(Stat.Level);

	/// <summary>
	/// Endurance plus stamina plus level at their natural values.
	/// </summary>
	public int MaxHp => (byte)(Stats.Base(Stat.Endurance) + Stats.Base(Stat.Stamina) + Stats.Base(Stat.Level));

	/// <summary>
	/// The points of health now: endurance, stamina and level at their
	/// current values, capped at the maximum.
	/// </summary>
	public int Hp => Math.Min((byte)(Stats.Modified(Stat.Endurance) + Stats.Modified(Stat.Stamina)
		+ Stats.Modified(Stat.Level)), MaxHp);

	/// <summary>
	/// Age, AddStat and SubStat all check this first and do nothing for the dead.
	/// </summary>
	public bool IsDead => Hp == 0;

	/// <summary>
	/// What a fight costs: stamina first, whatever doesn't fit comes out of
	/// endurance.
	/// </summary>
	public void DrainStamina(int amount)
	{
		// The amount is taken to a signed 16 bits first: 70000 becomes 4464.
		amount = (short)amount;
		var current = Stats.Modified(Stat.Stamina);
		// When stamina covers the whole amount, endurance is untouched.
		if (current >= amount)
		{
			Stats.ChangeCurrent(Stat.Stamina, -amount);
			return;
		}
		amount = (short)(amount - current);
		Stats.ChangeCurrent(Stat.Stamina, -current);
		if (amount > 0)
		{
			var endurance = Stats.Modified(Stat.Endurance);
			// Endurance goes no lower than zero. Any amount beyond that is dropped.
			Stats.ChangeCurrent(Stat.Endurance, endurance < amount ? -endurance : -amount);
		}
	}

	/// <summary>
	/// Refills stamina to full or to eighty percent of it; endurance is
	/// untouched.
	/// </summary>
	public void RestoreStamina(bool toEightyPercent = false)
	{
		// The 80% target truncates: a base of 17 gives 13.
		var target = toEightyPercent ? (int)(Stats.Base(Stat.Stamina) * 0.8f) : Stats.Base(Stat.Stamina);
		var change = (sbyte)(target - Stats.Modified(Stat.Stamina));
		// Only raises stamina. Stamina already at or over the target stays as it is.
		if (change > 0)
			Stats.ChangeCurrent(Stat.Stamina, change);
	}

	/// <summary>
	/// What a camp restores: the given fraction of the maximum health, no
	/// more than is missing, and the same fraction of battery charge.
	/// </summary>
	public void CampHeal(float fraction)
	{
		var max = (ushort)MaxHp;
		var heal = (ushort)(max * fraction);
		// Hp never exceeds MaxHp, so this is never negative. With max 40, fraction 0.25 and Hp 34,
		// heal is 10, missing is 6, and 6 is given.
		var missing = (ushort)(max - Hp);
		Heal(Math.Min(heal, missing));
		// Batteries recharge by the full fraction however much health was missing.
		Equipment.RechargeBatteries(fraction);
	}

	/// <summary>
	/// Awards experience: the amount is scaled by the progression's award,
	/// lands in both totals, and the level follows the total.
	/// </summary>
	public void AddExp(int amount)
	{
		// Truncated toward zero: 15 points at an award of 1.5 gives 22.
		var award = (int)(amount * Rules.Progression.ExpAward);
		SpendableExp += (uint)award;
		TotalExp += (uint)award;
		// Trains by the gap between the level the new total earns and the current base level.
		Stats.Train(Stat.Level, Rules.LevelFor(TotalExp) - Stats.Base(Stat.Level));
	}

	/// <summary>The experience the next level needs, per the curve.</summary>
	public uint? NextLevelExp => Rules.NextLevelExp(TotalExp);

	/// <summary>
	/// Whether the character can learn a spell: at least the wizard skill it
	/// costs, and in the character's school unless the character has none or
	/// the spell belongs to all.
	/// </summary>
	public SpellLearnability CanLearn(SpellRecord spell)
	{
		// This compares the base wizard skill, not the modified one.
		if (Skills.Base(Skill.Wizard) < spell.Wizard)
			return SpellLearnability.WizardTooLow;
		// The schools clash only when both the character and the spell have one.
		if (School != MagicSchool.None && spell.School != MagicSchool.None && School != spell.School)
			return SpellLearnability.WrongSchool;
		return SpellLearnability.Learnable;
	}

	internal void LearnSpell(SpellRecord spell, int level = 1) => _spells.Add(new LearnedSpell(spell, level));

	public LearnedSpell? FindSpell(RecordId spell) => _spells.FirstOrDefault(s => s.Spell.Id == spell);


	/// <summary>
	/// The slots for effects put on the character, one array per kind, sized
	/// by the rules.
	/// </summary>
	private ActiveEffect[] SpellEffectSlots => _spellEffects ??= new ActiveEffect[Rules.Magic.Record.SpellEffects];

	/// <summary>
	/// Sized from the rules on first use and fixed after that.
	/// </summary>
	private ActiveEffect[] PotionEffectSlots => _potionEffects ??= new ActiveEffect[Rules.Magic.Record.PotionEffects];

	/// <summary>
	/// All the spell effects on the character, in slot order.
	/// </summary>
	public IReadOnlyList<ActiveEffect> Effects => [.. SpellEffectSlots.OfType<ActiveEffect>()];

	public IReadOnlyList<ActiveEffect> PotionEffects => [.. PotionEffectSlots.OfType<ActiveEffect>()];

	/// <summary>
	/// The protection the character's potion effects give: their protection
	/// effects, each worth its amount at its effect's power.
	/// </summary>
	public int PotionProtection => PotionEffects.Sum(p => p.Effects.OfType<ProtectionEffect>()
		.Sum(e => e.Amount.At(p.Power)));

	/// <summary>
	/// The effect put on the character by a given spell or potion, if any.
	/// </summary>
	public ActiveEffect? FindEffect(RecordId source) => Slots(source).FirstOrDefault(e => e?.Source == source);

	/// <summary>
	/// Whether a given spell or potion has affected the character.
	/// </summary>
	public bool HasEffect(RecordId source) => FindEffect(source) != null;

	/// <summary>
	/// Whether any spell effect on the character cheats death.
	/// </summary>
	public bool HasCheatDeath => Effects.Any(e => e.Effects.Any(x => x is CheatDeathEffect));

	/// <summary>
	/// The slots an effect occupies: the spell effects, or the potion
	/// effects when the effect comes from a potion item.
	/// </summary>
	private ActiveEffect[] Slots(RecordId source) => source.Type == "item" ? PotionEffectSlots : SpellEffectSlots;

	/// <summary>
	/// Puts effects on the character. A spell's effects only go on when the
	/// spell isn't there already, and a source's effects go on whole, so a
	/// placement that refuses one is refused.
	/// </summary>
	internal ActiveEffect? AddEffect(RecordId source, IReadOnlyList<Effect> effects, int power, MagicSchool school, int margin,
		uint timer, Combatant? on, IMagicHost? host, IRandom? random, bool worn = false, bool start = true)
	{
		var slots = Slots(source);
		// A spell already on the character is refused. Potion items may stack, so one source can
		// fill several potion slots.
		if (source.Type != "item" && slots.Any(e => e?.Source == source))
			return null;
		// The first empty slot is used. When every slot is full, nothing is placed.
		var slot = Array.IndexOf(slots, null);
		if (slot < 0)
			return null;
		var target = new EffectTarget(this, on, host);
		// Refusal is checked before anything is stored, so a refused source leaves the slots
		// untouched.
		if (effects.Any(e => EffectRules.Refuses(e, target)))
			return null;
		var effect = new ActiveEffect(source, effects, power, school, margin, timer, worn)
			{ Harmful = effects.Any(e => EffectRules.Harmful(e, power)) };
		slots[slot] = effect;
		// Each of the effect's parts starts in order.
		for (var i = 0; start && i < effects.Count; i++)
			EffectRules.Start(effect, i, target, random ?? new Lcg(64730829u));
		// With start false the effect sits in its slot without its parts' start having run.
		// PutOnEnchantment passes this through.
		return effect;
	}

	/// <summary>
	/// Lifts an effect off the character, running each part's end.
	/// </summary>
	public void RemoveEffect(ActiveEffect record, Combatant? on = null, IMagicHost? host = null)
	{
		var slots = Slots(record.Source);
		// Found by reference. An effect no longer in its slots is skipped, so a second removal
		// does nothing.
		var slot = Array.IndexOf(slots, record);
		if (slot < 0)
			return;
		var target = new EffectTarget(this, on, host);
		for (var i = 0; i < record.Effects.Count; i++)
			EffectRules.End(record, i, target);
		record.Visual?.Ended();
		record.Visual = null;
		// Every part's end has run before the slot is emptied.
		slots[slot] = null;
	}

	/// <summary>
	/// Puts a drunk potion's lasting effects on the character, scaled to the
	/// dose's power.
	/// </summary>
	public ActiveEffect? ApplyPotionEffect(RecordId potion, int power, uint timer)
	{
		// Non-lasting effects are dropped. An unknown potion still gets a slot with no parts.
		var effects = Rules.Magic.Potion(potion)?.Effects?.Where(EffectRules.Lasting).ToList() ?? new List<Effect>();
		return AddEffect(potion, effects, power, MagicSchool.None, 0, timer, null, null, null);
	}

	/// <summary>
	/// One turn's ageing outside combat: effects wear off by the given ticks,
	/// and run their rounds when <paramref name="frame"/> is set.
	/// <paramref name="random"/> is the character's own stream when given.
	/// </summary>
	public EffectAgeing AgeEffects(int ticks, bool frame = true, PartOfDay partOfDay = PartOfDay.Midday,
		IRandom? random = null)
	{
		return Age(72, ticks, frame, null, null, partOfDay, random ?? new Lcg(64730829u));
	}

	/// <summary>
	/// A combat round's ageing: effects wear off by one round and run their
	/// rounds at the fight's time of day. <paramref name="random"/> is the
	/// fight's own stream.
	/// </summary>
	public EffectAgeing AgeRound(Combatant on, IMagicHost host, PartOfDay partOfDay, IRandom random)
	{
		return Age(0, 1, true, on, host, partOfDay, random);
	}

	private EffectAgeing Age(uint unit, int amount, bool rounds, Combatant? on, IMagicHost? host, PartOfDay partOfDay,
		IRandom random)
	{
		// Nothing wears off on the dead, and the result is the default ageing.
		if (IsDead)
			return default;
		var round = Rules.Magic.Record.RoundTicks;
		// The list is copied first because RemoveEffect empties slots while this loop runs.
		foreach (var potion in PotionEffectSlots.OfType<ActiveEffect>().ToList())
			if (potion.Age(unit, amount, round))
				RemoveEffect(potion, on, host);
		var damage = 0;
		var healed = 0;
		var target = new EffectTarget(this, on, host);
		foreach (var effect in SpellEffectSlots)
		{
			if (effect == null)
				continue;
			if (effect.Age(unit, amount, round))
			{
				RemoveEffect(effect, on, host);
				continue;
			}
			if (rounds)
				for (var i = 0; i < effect.Effects.Count; i++)
					if (!EffectRules.Round(effect, i, target, partOfDay, random, ref damage, ref healed))
					{
						RemoveEffect(effect, on, host);
						break;
					}
		}
		// IsDead is read again after the rounds have run.
		return new EffectAgeing(damage, healed, IsDead);
	}

	/// <summary>
	/// Ends a battle for what the character carries afterwards: potion
	/// effects lift unless the rules keep them, spell effects always end, and
	/// the worn items' enchantments go back on.
	/// </summary>
	public void EndBattleEffects(IMagicHost? host = null)
	{
		var kept = Rules.Magic.Record.KeptAfterBattle;
		// Potions whose source the rules list as kept outlast the battle.
		foreach (var potion in PotionEffects.Where(p => !kept.Contains(p.Source)).ToList())
			RemoveEffect(potion, null, host);
		foreach (var effect in Effects)
			RemoveEffect(effect, null, host);
		// The items worn put their enchantments back on.
		foreach (var item in new[] { Equipment.Armor, Equipment.Shield }.Concat(Equipment.Gear))
			PutOnEnchantment(item, true);
	}

	/// <summary>
	/// Lifts every effect on the character at once; spell effects only when
	/// <paramref name="on"/> is given.
	/// </summary>
	public void RemoveAllEffects(Combatant? on, IMagicHost? host = null)
	{
		// Spell effects come off only when a combatant is given. Potion effects always do.
		if (on != null)
			foreach (var effect in Effects)
				RemoveEffect(effect, on, host);
		foreach (var potion in PotionEffects)
			RemoveEffect(potion, on, host);
	}

	/// <summary>
	/// Puts the enchantment an item bears on a character: the spell placed
	/// indefinitely, at the enchantment's level. <paramref name="start"/>
	/// false places it without starting its effects.
	/// </summary>
	internal void PutOnEnchantment(ItemInstance? item, bool start = true)
	{
		var enchantment = item?.Item.Bonuses.Enchantment;
		// An item with no enchantment, or one naming an unknown spell, puts nothing on.
		if (enchantment == null || Rules.Magic.Spell(enchantment.Spell) is not { } spell)
			return;
		// Only the lasting effects go on, and none meant for the future.
		var lasting = (spell.Effects ?? Array.Empty<Effect>())
			.Where(e => EffectRules.Lasting(e) && e.For != EffectFor.Future).ToList();
		// The timer of uint.MaxValue marks an indefinite placement. TakeOffEnchantment looks for
		// exactly that timer.
		AddEffect(spell.Id, lasting, enchantment.Level, spell.School, enchantment.Level,
			uint.MaxValue, null, null, null, true, start);
	}

	/// <summary>
	/// Takes an enchantment off a character: only the indefinite placement
	/// of just this enchantment's spell.
	/// </summary>
	internal void TakeOffEnchantment(ItemInstance? item)
	{
		if (item?.Item.Bonuses.Enchantment is not { } enchantment)
			return;
		// Only an effect with that timer matches, so an ordinary cast of the same spell stays on.
		var effect = Effects.FirstOrDefault(e => e.Source == enchantment.Spell && e.Timer == uint.MaxValue);
		if (effect != null)
			RemoveEffect(effect);
	}

	/// <summary>
	/// Raises a stat by a signed amount. Endurance, and level once endurance
	/// is gone, never drop below one.
	/// </summary>
	internal void AddStat(Stat stat, int amount)
	{
		if (IsDead)
			return;
		// The amount is taken to a signed byte first: 200 becomes -56.
		Stats.ChangeBase(stat, BoundedChange(stat, (sbyte)amount, true));
	}

	/// <summary>
	/// Lowers a stat by a signed amount, with the same bounds.
	/// </summary>
	internal void SubStat(Stat stat, int amount)
	{
		if (IsDead)
			return;
		Stats.ChangeBase(stat, -BoundedChange(stat, (sbyte)amount, false));
	}

	private sbyte BoundedChange(Stat stat, sbyte amount, bool adding)
	{
		// Bounds apply only to endurance, and to the level once endurance's current value is zero.
		// Every other stat takes the amount as given.
		if (stat == Stat.Level ? Stats.Modified(Stat.Endurance) != 0 : stat != Stat.Endurance)
			return amount;
		var current = (sbyte)Stats.Modified(stat);
		// The change stops the stat at 1. Subtracting 7 from a current 5 gives 4, which leaves 1,
		// and adding -7 to 5 gives -4.
		return adding ? (-amount < current ? amount : (sbyte)(1 - current))
			: (amount < current ? amount : (sbyte)(current - 1));
	}
}
