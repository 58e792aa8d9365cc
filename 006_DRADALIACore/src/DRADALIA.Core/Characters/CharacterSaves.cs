/*
 * Converts a party and its characters to save records and back. Saving is static and reads only
 * the live objects. Loading looks up every id a save names in the plugins, the item catalog and
 * the rules, and rebuilds characters through Character.Restore. Anything a plugin no longer has,
 * or that won't fit or equip, is added to the shared problems collection and dropped, so one load
 * can report many problems without throwing.
 */
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core.Characters;

/// <summary>The two ways a character is put in, and taken out of, a save.</summary>
public sealed partial class CharacterSaves(
	PluginSet plugins,
	CharacterRules rules,
	ItemCatalog items,
	FlagNetwork flags,
	ICollection<string> problems
)
{
	/// <summary>
	/// Each inventory stack keeps its own instance's battery and charges, so a partly used item
	/// comes back as it was.
	/// </summary>
	public static SaveParty Save(Party party) => new()
	{
		Gold = party.Gold,
		Members = [.. party.Members.Select(Save)],
		Kept = [.. party.Kept.Values],
		Inventory = [.. party.Inventory.Stacks.Select(s => new SaveStack(s.Item.Id, s.Quantity)
		{
			Battery = s.Instance.Battery,
			Charges = s.Instance.Charges,
		})],
	};

	/// <summary>
	/// Puts a save's members and inventory into a cleared party. What a save no longer has a record
	/// for is left out and reported rather than refused: this is a person's own gear, not a rule of
	/// the game.
	/// </summary>
	public void Load(Party party, SaveParty saved)
	{
		party.Gold = saved.Gold;

		for (var i = 0; i < saved.Members.Count; i++)
		{
			// Only the first saved member is loaded with the alaron flag set, and that flag
			// reaches SpellOrder.
			var character = Load(saved.Members[i], i == 0);

			// A null character was already reported inside Load, so only a party refusal is
			// reported here.
			if (character is not null && !party.Add(character))
				problems.Add($"{character.Name} doesn't fit in the party.");
		}


		// A kept entry is dropped if no plugin has the entity or if the entity is already a
		// member, so no one is both kept and in the party.
		foreach (var kept in saved.Kept)
		{
			if (plugins.TryGet<EntityRecord>(kept.Entity) is null)
				problems.Add($"{kept.Entity} was kept for rejoining, but isn't a character any plugin has.");

			else if (party.Contains(kept.Entity))
				problems.Add($"{kept.Entity} was kept for rejoining, but is in the party.");

			else party.Keep(kept);
		}


		foreach (var stack in saved.Inventory)
		{
			var item = Instance(stack.Item, stack.Battery, stack.Charges);

			// Instance has already reported a missing item, so the stack is skipped here without a
			// second report.
			if (item is null) continue;

			if (!party.Inventory.Add(item.Item, stack.Quantity, item))
				problems.Add($"{item.Item.Name} doesn't fit in the inventory.");
		}
	}


	/// <summary>One character as saved.</summary>
	public static SaveCharacter Save(Character member)
	{
		var stats = Enumerable.Range(0, CharacterRules.StatCount).Select(s => (Stat)s).ToList();
		var skills = SkillId.All.Select(i =>
		{
			var raw = member.Skills.RawBase(i);

			// A negative raw base, which is what CantLearn is, is saved as null, so a save can
			// tell "can't learn" apart from level 0.
			return raw < 0 ? (int?)null : raw;
		});

		var (known, weapons, shield) = SkillSlots.Split([.. skills]);
		var equipment = member.Equipment;


		// The name is saved as null while it still equals the record's name, and Load then leaves
		// the record's name in place.
		return new SaveCharacter(member.Entity)
		{
			Name = member.Name == member.RecordName ? null : member.Name,
			TrueName = member.TrueName,
			TotalExp = member.TotalExp,
			SpendableExp = member.SpendableExp,
			Trained = SaveStats.From([.. stats.Select(member.Stats.Trained)]),
			Current = SaveStats.From([.. stats.Select(member.Stats.Current)]),
			Skills = known,
			WeaponSkills = weapons,
			ShieldSkill = shield,
			Weapon = Item(equipment.Weapon),
			Armor = Item(equipment.Armor),
			Shield = Item(equipment.Shield),
			Gear = [.. equipment.Gear.OfType<ItemInstance>().Select(Item)],
			Spells = [.. member.Spells.Select(s => new KnownSpell(s.Spell.Id, s.Level))],
			Potions = [.. member.PotionEffects.Select(p => new SavePotion(p.Source, p.Timer){ Power = p.Power })],
		};
	}

	/// <summary>One character rebuilt from a save.</summary>
	public Character Load(SaveCharacter saved, bool alaron = false)
	{
		var entity = plugins.TryGet<EntityRecord>(saved.Entity);

		if (entity is null)
		{
			problems.Add($"{saved.Entity} isn't a character any plugin has.");

			return null!;
		}


		var trained = saved.Trained.ToArray();
		var current = saved.Current.ToArray();
		var stats = new CharacterStats(rules, trained, current, trained, current);

		var recorded = Character.SkillLevels(entity);
		var raw = SkillSlots.ToArray(saved.Skills, saved.WeaponSkills, saved.ShieldSkill);
		// A column the entity's record gives no level becomes null (can't learn), whatever the
		// save holds. Otherwise the saved level is narrowed to sbyte, and a missing level becomes
		// 0.
		var skills = new CharacterSkills(rules, [..raw.Select((level, i) => recorded[i] is null ? null : (int?)unchecked((sbyte)level.GetValueOrDefault()))]);


		var spells = new List<LearnedSpell>();

		foreach (var known in saved.Spells)
		{
			var spell = plugins.TryGet<SpellRecord>(known.Spell);

			if (spell is null)
			{
				problems.Add($"{entity.Name} knows {known.Spell}, which no plugin has.");
				// An unknown spell is dropped, and the other spells still load.
				continue;
			}


			spells.Add(new LearnedSpell(spell, known.Level));
		}


		var character = Character.Restore(entity, rules, stats, skills, SpellOrder(spells, entity.School, alaron), flags.IsSet);

		if (saved.Name is { Length: > 0 } name) character.Name = name;
		if (saved.TrueName is bool trueName) character.TrueName = trueName;

		character.TotalExp = saved.TotalExp;
		character.SpendableExp = saved.SpendableExp;


		var equipment = character.Equipment;

		// Armor is equipped first and its result isn't checked. The shield, the weapon and the
		// gear follow, in that order, through EquipWorn.
		var armor = Instance(saved.Armor);
		if (armor is not null) equipment.EquipArmor(armor);

		void EquipWorn(SaveItem item, Func<ItemInstance, EquipRefusal> equip)
		{
			var instance = Instance(item);
			// A null instance counts as no refusal, because it was either absent from the save or
			// already reported by Instance. Only an actual refusal is reported, and the item is
			// lost.
			var refusal = instance is null ? EquipRefusal.None : equip(instance);

			if (refusal is not EquipRefusal.None)
				problems.Add($"{entity.Name} can't wear the {instance!.Item.Name} ({refusal}), so it's lost.");
		}


		EquipWorn(saved.Shield!, equipment.EquipShield);
		EquipWorn(saved.Weapon!, equipment.EquipWeapon);

		foreach (var gear in saved.Gear)
			EquipWorn(gear, equipment.EquipGear);


		foreach (var potion in saved.Potions)
		{
			var record = plugins.TryGet<ItemRecord>(potion.Potion);

			// Both an unknown id and a record that isn't a potion are reported rather than
			// applied.
			if (record?.Kind is ItemKind.Potion)
				character.ApplyPotionEffect(potion.Potion, potion.Power, potion.Timer);

			else
				problems.Add($"{entity.Name} has {potion.Potion} working, which isn't a potion.");
		}


		return character;
	}


	/// <summary>One item instanced out of what a save said, or nothing where the save had none.</summary>
	private ItemInstance? Instance(SaveItem? item) => item is null
		? null
		: Instance(item.Item, item.Battery, item.Charges);

	private ItemInstance? Instance(RecordId id, int? battery, int? charges)
	{
		var item = items.TryGet(id);

		if (item is null)
		{
			problems.Add($"{id} isn't an item any plugin has.");

			return null;
		}


		var instance = new ItemInstance(item);
		// Battery and charges are overwritten only when the new instance has them and the save
		// gives a value. The narrowing is unchecked, so saved charges of 300 become 44.
		if (instance.Battery is not null && battery is { } b) instance.Battery = unchecked((sbyte)b);
		if (instance.Charges is not null && charges is { } c) instance.Charges = unchecked((byte)c);

		return instance;
	}

	/// <summary>
	/// An empty slot is saved as null, and Instance(SaveItem?) turns that null back into no item.
	/// </summary>
	internal static SaveItem? Item(ItemInstance? item) => item is null
		? null
		: new SaveItem(item.Id){ Battery = item.Battery, Charges = item.Charges };
}
