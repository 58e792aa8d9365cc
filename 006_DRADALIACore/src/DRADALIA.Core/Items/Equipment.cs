using System.Diagnostics.CodeAnalysis;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Magic;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Items;

/// <summary>
/// One character's worn gear: a weapon, an armour, a shield and up to twelve
/// pieces, with the bonuses of every piece worn applied as changes to the
/// character that wears it and withdrawn on removal
/// (see <c>docs/items/EQUIPMENT.md</c>).
/// </summary>
public sealed class Equipment
{
    public const int GearSlots = 12;
    /// <summary>
    /// How many rings a character wears at once.
    /// </summary>
    public const int Rings = 2;
    /// <summary>
    /// How many scrolls a character carries at once.
    /// </summary>
    public const int Scrolls = 3;

    private readonly Character _owner;
    private readonly ItemInstance?[] _gear = new ItemInstance?[GearSlots];

    internal Equipment(Character owner) => _owner = owner;

    public ItemInstance? Weapon { get; private set; }
    public ItemInstance? Armor { get; private set; }
    public ItemInstance? Shield { get; private set; }
    /// <summary>
    /// Slots can hold gaps of null between worn pieces; GearCount counts only the filled ones.
    /// </summary>
    public IReadOnlyList<ItemInstance?> Gear => _gear;
    public int GearCount { get; private set; }

    public IEnumerable<ItemInstance> All
        => new[] { Weapon, Armor, Shield }.Concat(_gear).OfType<ItemInstance>();

    public int ArmorProtection => (Armor?.Item.Armor?.Protection ?? 0)
        + (Shield?.Item.Armor?.Protection ?? 0);

    public int ShieldDefense => Shield?.Item.Armor?.Defense ?? 0;

    /// <summary>
    /// The enchantments of the worn armour, shield and gear — not the weapon's
    /// (<c>docs/items/ENCHANTED-GEAR.md#how-it-works</c>).
    /// </summary>
    public IEnumerable<ItemEnchantment> Enchantments
        => new[] { Armor, Shield }.Concat(_gear).OfType<ItemInstance>()
            .Select(i => i.Item.Bonuses.Enchantment).OfType<ItemEnchantment>();

    /// <summary>
    /// The resistances of everything worn — weapon, armour, shield and gear
    /// (<c>docs/items/ENCHANTED-GEAR.md#how-it-works</c>).
    /// </summary>
    public IEnumerable<Resistance> Resistances
        => All.Select(i => i.Item.Bonuses.Resistance).OfType<Resistance>();

    public ItemInstance? Find(RecordId id)
    {
        // An "armor" id can name either the armour or the shield: the armour is taken if its id
        // matches, otherwise the shield.
        var single = id.Type switch
        {
            "weapon" => Weapon,
            "armor" => Armor is { } armor && armor.Id == id ? Armor : Shield,
            _ => null
        };
        // The id is checked again because the shield picked above may not match.
        return id.Type is "weapon" or "armor"
            ? single is not null && single.Id == id ? single : null
            : _gear.FirstOrDefault(g => g?.Id == id);
    }

    /// <summary>
    /// Whether the owner could hold and use <paramref name="weapon"/>: it must
    /// be a weapon, the owner's base Strength must reach its requirement, the
    /// owner must have its skill, and an owner bound to a sole weapon takes no
    /// other (<c>docs/items/EQUIPMENT.md#weapon-choice</c>).
    /// </summary>
    public EquipRefusal CanWield(Item weapon)
    {
        var armament = weapon.Weapon;
        if (armament is null)
            return EquipRefusal.CantUse;
        // Base Strength is compared, so bonuses from worn items never meet the requirement.
        if (_owner.Stats.Base(Stat.Strength) < armament.RequiredStrength)
            return EquipRefusal.NeedsStrength;
        // A modified skill of zero means the weapon cannot be used.
        if (_owner.Skills.Modified(armament.Class) == 0)
            return EquipRefusal.CantUse;
        return _owner.SoleWeapon is { } essential && essential != weapon.Id
            ? EquipRefusal.Fixed : EquipRefusal.None;
    }

    /// <summary>
    /// Whether the owner has the Shield skill needed to carry a shield
    /// (<c>docs/items/EQUIPMENT.md#weapon-choice</c>).
    /// </summary>
    public bool CanCarryShield => _owner.Skills.Modified(SkillId.Shield) != 0;

    public EquipRefusal CanWear(Item gear)
    {
        if (GearCount == GearSlots)
            return EquipRefusal.NoRoom;
        if (_owner.Stats.Base(Stat.Strength) < gear.RequiredStrength)
            return EquipRefusal.NeedsStrength;
        return _owner.Stats.Base(Stat.Intelligence) < gear.RequiredIntelligence
            ? EquipRefusal.NeedsIntelligence : EquipRefusal.None;
    }

    public EquipRefusal EquipWeapon(ItemInstance weapon)
    {
        var refusal = CanWield(weapon.Item);
        if (refusal != EquipRefusal.None)
            return refusal;
        Weapon = weapon;
        Bonus(weapon, 1);
        return EquipRefusal.None;
    }

    public void EquipArmor(ItemInstance armor)
    {
        Armor = armor;
        ApplyArmor(armor, 1);
        _owner.PutOnEnchantment(armor, start: true);
    }

    public EquipRefusal EquipShield(ItemInstance shield)
    {
        if (!CanCarryShield)
            return EquipRefusal.CantUse;
        Shield = shield;
        ApplyArmor(shield, 1);
        _owner.PutOnEnchantment(shield, start: true);
        return EquipRefusal.None;
    }

    public EquipRefusal EquipGear(ItemInstance gear)
    {
        var refusal = CanWear(gear.Item);
        if (refusal != EquipRefusal.None)
            return refusal;
        // CanWear refused a full set of slots, so IndexOf finds an empty slot here and never
        // returns -1.
        _gear[Array.IndexOf(_gear, null)] = gear;
        GearCount++;
        Bonus(gear, 1);
        // The byte cast wraps, and removal subtracts the same amount, so a round trip restores the
        // score: 250 + 10 stores 4, and 4 - 10 gives back 250.
        _owner.Protection = (byte)(_owner.Protection + gear.Item.Protection);
        _owner.Damage = (byte)(_owner.Damage + gear.Item.Damage);
        _owner.PutOnEnchantment(gear, start: true);
        return EquipRefusal.None;
    }

    public ItemInstance? RemoveWeapon()
    {
        var weapon = Weapon;
        if (weapon is null)
            return null;
        Bonus(weapon, -1);
        Weapon = null;
        return weapon;
    }

    public ItemInstance? RemoveArmor()
    {
        var armor = Armor;
        if (armor is null)
            return null;
        // Removal undoes EquipArmor in reverse order: the enchantment comes off first, then the
        // bonuses.
        _owner.TakeOffEnchantment(armor);
        ApplyArmor(armor, -1);
        Armor = null;
        return armor;
    }

    public ItemInstance? RemoveShield()
    {
        var shield = Shield;
        if (shield is null)
            return null;
        _owner.TakeOffEnchantment(shield);
        ApplyArmor(shield, -1);
        Shield = null;
        return shield;
    }

    public ItemInstance? Remove(ItemInstance item)
    {
        // The match is by reference, so a different instance with the same id is not removed here.
        if (ReferenceEquals(Weapon, item))
            return RemoveWeapon();
        if (ReferenceEquals(Armor, item))
            return RemoveArmor();
        if (ReferenceEquals(Shield, item))
            return RemoveShield();
        var slot = Array.IndexOf(_gear, item);
        return slot < 0 ? null : RemoveGear(slot);
    }

    public ItemInstance? RemoveGear(int slot)
    {
        var gear = _gear[slot];
        if (gear is null)
            return null;
        _owner.TakeOffEnchantment(gear);
        Bonus(gear, -1);
        _owner.Protection = (byte)(_owner.Protection - gear.Item.Protection);
        _owner.Damage = (byte)(_owner.Damage - gear.Item.Damage);
        _gear[slot] = null;
        GearCount--;
        return gear;
    }

    /// <summary>
    /// Puts <paramref name="item"/> back in its place without applying its
    /// bonuses or checking refusals; the enchantment of anything but a weapon
    /// is put on again.
    /// </summary>
    public void Restore(ItemInstance item, int gearSlot = -1)
    {
        // Weapon enchantments are never put on, matching Enchantments, which leaves the weapon
        // out.
        if (item.Item.Kind != ItemKind.Weapon)
            _owner.PutOnEnchantment(item, start: false);
        switch (item.Item.Kind)
        {
            case ItemKind.Weapon: Weapon = item; break;
            case ItemKind.Armor: Armor = item; break;
            case ItemKind.Shield: Shield = item; break;
            default:
                // The count rises only when the slot was empty. The default -1 throws
                // IndexOutOfRangeException, so a gear item needs a real slot.
                if (_gear[gearSlot] is null)
                    GearCount++;
                _gear[gearSlot] = item;
                break;
        }
    }

    /// <summary>
    /// The skill bonuses the worn equipment grants on <paramref name="skill"/>,
    /// summed.
    /// </summary>
    public int SkillBonus(SkillId skill)
        => All.Select(i => i.Item.Bonuses.Skill).OfType<SkillBonus>()
            .Where(b => SkillId.FromRecord(b.Skill) == skill)
            .Sum(b => b.Amount);

    /// <summary>
    /// Charges a use's cost to the worn items' batteries, then the body's own
    /// stamina (<c>docs/items/ENERGY.md#stamina</c>): refused — taking
    /// nothing — if the stamina and the charge together fall short.
    /// </summary>
    public bool PayStamina(int cost)
    {
        // The shortfall is counted before anything is taken, so a use that
        // cannot be paid takes nothing — gear or body.
        if (Pay(cost, apply: false) != 0)
            return false;
        // This repeats the dry run, which came to zero, so the cost is paid in full.
        Pay(cost, apply: true);
        return true;
    }

    /// <summary>
    /// Charges the worn items and then the body; returns the cost left
    /// unpaid, zero when the use can go ahead.
    /// </summary>
    private int Pay(int cost, bool apply)
    {
        short remaining = (short)cost;
        foreach (var item in new[] { Weapon, Armor, Shield }.Concat(_gear))
            remaining = DrawBattery(item, remaining, apply);
        // A cost of zero or less, or one the batteries covered, never touches stamina.
        if (remaining < 1)
            return 0;

        // What the batteries could not cover is drawn from the owner's stamina;
        // the part beyond it is returned unpaid.
        int level = _owner.Stats.Modified(Stat.Stamina);
        // With remaining 5 and stamina 8, 5 is taken and nothing is owed. With remaining 8 and
        // stamina 5, all 5 is taken and 3 is returned unpaid.
        short shortfall = (short)(remaining - level);
        if (shortfall < 0)
        {
            if (apply)
                _owner.Stats.ChangeCurrent(Stat.Stamina, -(sbyte)remaining);
            return 0;
        }
        if (apply)
            _owner.Stats.ChangeCurrent(Stat.Stamina, -(sbyte)level);
        return shortfall;
    }

    /// <summary>
    /// Charges one item's battery what it can of the cost and returns the
    /// rest; an item without charge is passed over
    /// (<c>docs/items/ENERGY.md#how-the-cost-is-charged</c>).
    /// </summary>
    private static short DrawBattery(ItemInstance? item, short cost, bool apply)
    {
        if (cost == 0)
            return 0;
        // An empty slot or an empty battery passes the whole cost on to the next item.
        if (item?.Battery is not { } charge || charge == 0)
            return cost;
        // With cost 5 and charge 8, the battery keeps 3 and 0 is returned. With cost 8 and charge
        // 5, the battery is emptied and 3 is returned.
        var shortfall = (short)(cost - charge);
        if (shortfall < 0)
        {
            if (apply)
                item.Battery = (int)(sbyte)-shortfall;
            return 0;
        }
        if (apply)
            item.Battery = 0;
        return shortfall;
    }

    /// <summary>
    /// Adds <paramref name="fraction"/> of the charge every worn item can hold
    /// (<c>docs/items/ENERGY.md#battery-capacity</c>).
    /// </summary>
    public void RechargeBatteries(float fraction)
    {
        foreach (var item in new[] { Weapon, Armor, Shield }.Concat(_gear))
            if (item is not null)
                Recharge(item, fraction);
    }

    /// <summary>
    /// Adds <paramref name="fraction"/> of <paramref name="item"/>'s capacity
    /// to its charge, never past the capacity; an item without a battery is
    /// untouched.
    /// </summary>
    public static void Recharge(ItemInstance item, float fraction)
    {
        if (item.Battery is not { } charge || item.Item.BatteryCapacity is not { } capacity)
            return;
        // The gain truncates toward zero: capacity 40 at 0.25 gives 10. With charge 35 the result
        // is capped at 40.
        var gain = (sbyte)(int)(capacity * fraction);
        item.Battery = (sbyte)(capacity < charge + gain ? capacity : charge + gain);
    }

    private void Bonus(ItemInstance item, int sign)
    {
        var bonus = item.Item.Bonuses;
        // A skill bonus counts only if the owner has the skill at base, checked both when adding
        // and when withdrawing.
        if (bonus.Skill is { } skill && _owner.Skills.Base(SkillId.FromRecord(skill.Skill)) != 0)
            _owner.Skills.Modify(SkillId.FromRecord(skill.Skill), sign * skill.Amount);
        // A bonus on the stamina stat is never applied as a stat change.
        if (bonus.Stat is { } stat && stat.Stat != Item.StaminaStat)
        {
            var bounded = StatId.FromRecord(stat.Stat);
            // The sign is applied after bounding, and the bound uses the score at that moment, so
            // the amount withdrawn on removal can differ from what was added.
            var amount = sign * Bounded(bounded, (sbyte)stat.Amount, sign > 0);
            // Endurance moves the base score; every other stat moves only the modified score.
            if (bounded == Stat.Endurance)
                _owner.Stats.ChangeBase(bounded, amount);
            else
                _owner.Stats.ChangeModified(bounded, amount);
        }
    }

    private void ApplyArmor(ItemInstance armor, int sign)
    {
        Bonus(armor, sign);
        // The item must carry armour data; otherwise the next line throws NullReferenceException.
        var pieces = armor.Item.Armor!;
        _owner.Stats.ChangeModified(Stat.Dexterity, sign * pieces.Dexterity);
        _owner.Skills.Modify(Skill.Stealth, sign * pieces.Stealth);
    }

    /// <summary>
    /// A bonus bounded by the owner's current score before it is applied:
    /// Endurance always, Level only while Endurance is zero, so that the
    /// change never leaves the score below one
    /// (<c>docs/items/ITEMS.md#the-database-table</c>).
    /// </summary>
    private sbyte Bounded(Stat stat, sbyte amount, bool adding)
    {
        // Only Endurance, and Level while modified Endurance is zero, are bounded; every other
        // stat gets the amount unchanged.
        if (stat == Stat.Level ? _owner.Stats.Modified(Stat.Endurance) != 0 : stat != Stat.Endurance)
            return amount;
        var level = (sbyte)_owner.Stats.Modified(stat);
        // Keeps the score at or above one. Adding with level 3 and amount -5 gives 1 - 3 = -2,
        // leaving 1. Removing with amount 5 gives 3 - 1 = 2, and the caller negates it, leaving 1.
        return adding ? -amount < level ? amount : (sbyte)(1 - level)
            : amount < level ? amount : (sbyte)(level - 1);
    }
}
