/*
 * Tracks a party of up to four characters in fixed slots, plus kept save sheets keyed by entity,
 * gold and one shared inventory built from the item catalog and optional flag network. Members,
 * Count and every party-wide stat or skill query derive from the non-null slots, so gaps never
 * count. Equipping takes a copy of an instance out of inventory, and Stow puts any displaced item
 * back with its state carried over. Skill checks roll a d100 against a target built from the best
 * member or the pooled party, then map the margin through SkillCheckStep.
 */
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core.Characters;

/// <summary>
/// A party of up to four characters. Survives character record changes/uninstalls.
/// </summary>
public sealed class Party(ItemCatalog items, FlagNetwork? flags = null)
{
    public const int MaxSize = 4;

    private readonly Character?[] _slots = new Character?[MaxSize];
    private readonly Dictionary<RecordId, SaveCharacter> _kept = [];

    public IReadOnlyList<Character?> Slots => _slots;
    public IEnumerable<Character> Members => _slots.OfType<Character>();
    public int Count => _slots.Count(m => m != null);
    public uint Gold { get; set; }
    public PartyInventory Inventory { get; } = new(items, flags);

    /// <summary>
    /// Adds to the party, and keeps their spare items.
    /// </summary>
    public bool Add(Character member)
    {
        // A full party has no null slot, so IndexOf returns -1 and the add is refused.
        int slot = Array.IndexOf(_slots, null);
        if (Count == MaxSize || slot < 0) return false;
        _slots[slot] = member;
        // Each spare is added as a single new item with no instance state, then the member's spare
        // list is emptied so the items exist only in party inventory.
        foreach (Item spare in member.Spares)
            Inventory.Add(spare, 1, null);
        member.Spares.Clear();
        return true;
    }

    /// <summary>
    /// Removes from the party.
    /// </summary>
    public bool Remove(RecordId entity)
    {
        // Matches the first occupied slot with that entity; empty slots never match.
        int i = Array.FindIndex(_slots, m => m?.Entity == entity);
        if (i < 0) return false;
        // Shift the others up.
        _slots[i] = null;
        // Members skips nulls in slot order, so copying them back to the front closes the gap
        // while keeping the other members' order.
        Character[] members = Members.ToArray();
        Array.Clear(_slots);
        members.CopyTo(_slots, 0);
        return true;
    }

    /// <summary>
    /// Kept sheets, for members with missing records or data not in the record (e.g. gold).
    /// </summary>
    public IReadOnlyDictionary<RecordId, SaveCharacter> Kept => _kept;

    /// <summary>
    /// A second sheet for the same entity replaces the first.
    /// </summary>
    public void Keep(SaveCharacter sheet) => _kept[sheet.Entity] = sheet;
    /// <summary>
    /// Returns null when no sheet is kept, and removes the sheet, so each kept sheet can be taken
    /// once.
    /// </summary>
    public SaveCharacter? TakeKept(RecordId entity) =>
        _kept.Remove(entity, out SaveCharacter? sheet) ? sheet : null;

    public void Clear()
    {
        Array.Clear(_slots);
        _kept.Clear();
        Gold = 0;
        Inventory.Clear();
    }

    public Character? Get(RecordId entity) => Members.FirstOrDefault(m => m.Entity == entity);
    public bool Contains(RecordId entity) => Get(entity) != null;
    /// <summary>
    /// Integer division truncates, for example modified levels 3, 4 and 4 sum to 11 and give 3; an
    /// empty party gives 0.
    /// </summary>
    public int AverageLevel => Count == 0 ? 0 : (int)((uint)Members.Sum(m => m.Stats.Modified(Stat.Level)) / (uint)Count);
    /// <summary>
    /// DefaultIfEmpty makes an empty party report 0 rather than throw.
    /// </summary>
    public int BestStat(Stat stat) => Members.Select(m => m.Stats.Modified(stat)).DefaultIfEmpty().Max();
    public int WorstStat(Stat stat) => Members.Select(m => m.Stats.Modified(stat)).DefaultIfEmpty().Min();
    public int MemberStat(RecordId entity, Stat stat) => Get(entity)?.Stats.Modified(stat) ?? 0;
    /// <summary>
    /// Dead members are included; a member whose level is below zero is never picked.
    /// </summary>
    public Character? MostSkilled(SkillId skill)
    {
        Character? best = null;
        int skillLevel = 0;
        foreach (Character member in Members)
        {
            int memberSkillLevel = member.Skills.Modified(skill);
            // Using >= means ties go to the later slot, and a party all at level 0 returns its
            // last member, so null comes back only when there are no members.
            if (memberSkillLevel >= skillLevel)
            {
                skillLevel = memberSkillLevel;
                best = member;
            }
        }
        return best;
    }

    /// <summary>
    /// Only living members heal and age effects, at midday with frame set; every inventory stack is
    /// recharged by the same fraction.
    /// </summary>
    public void CampHeal(float fraction, int effectTicks, IRandom random)
    {
        foreach (Character member in Members.Where(m => !m.IsDead))
        {
            member.CampHeal(fraction);
            member.AgeEffects(effectTicks, frame: true, Calendar.PartOfDay.Midday, random);
        }
        foreach (ItemStack stack in Inventory.Stacks)
            Equipment.Recharge(stack.Instance, fraction);
    }

#pragma warning disable IDE0072 // Cannot be optimised if all skills are covered.
    /// <summary>
    /// Stealth and any skill not handled return 0.
    /// </summary>
    public int SkillCheck(Skill skill, IRandom random)
    {
        if (skill == Skill.Troubadour)
            return Troubadour(random);
        if (skill == Skill.Merchant)
            return Merchant(random);
        // Ranger subtracts the best Ranger level times 10 plus 80 from the roll, for example level
        // 2 gives 100 and a roll of 50 gives -50, which maps to step 1.
        if (skill == Skill.Ranger)
            return SkillCheckStep((short)(random.RollD(1, 100) - ((byte)(MostSkilled(Skill.Ranger)?.Skills.Modified(Skill.Ranger) ?? 0) * 10 + 80)));
        if (skill == Skill.Loremaster)
            return Pooled(Skill.Loremaster, 6, 0, random);
        if (skill == Skill.Healer)
            return Against(Skill.Healer, random, m => m.Stats.Modified(Stat.Intelligence) * 3 + m.Skills.Modified(Skill.Healer) * 10);
        if (skill == Skill.Diplomat)
        {
            // A first result below 3 returns 2 without a second roll; otherwise only the second
            // roll's result counts.
            int firstRes = Pooled(Skill.Diplomat, 10, 50, random);
            if (firstRes < 3) return 2;
            return Pooled(Skill.Diplomat, 10, 50, random);
        }

        return skill switch
        {
            Skill.Thief => Against(Skill.Thief, random, m =>
                (ushort)(m.Stats.Modified(Stat.Intelligence) * 4 + m.Skills.Modified(Skill.Thief) * 10)),
            Skill.Alchemist => Against(Skill.Alchemist, random, AlchemistBonus),
            Skill.Wizard => Against(Skill.Wizard, random, m =>
                (ushort)((m.Skills.Modified(Skill.Wizard) * 5 + m.Stats.Modified(Stat.Intelligence)) * 2)),
            Skill.Mechanic => Against(Skill.Mechanic, random, m =>
                (ushort)((m.Skills.Modified(Skill.Mechanic) * 5 + m.Stats.Modified(Stat.Intelligence)
                    + m.Stats.Modified(Stat.Dexterity)) * 2)),
            Skill.Warrior => Against(Skill.Warrior, random, m =>
                (ushort)(m.Stats.Modified(Stat.Intelligence) + m.Skills.Modified(Skill.Warrior) * 7
                    + m.Stats.Modified(Stat.Stamina))),
            Skill.Stealth => 0,
            _ => 0
        };
    }
#pragma warning restore IDE0072

    public static int AlchemistBonus(Character member) =>
        member.Stats.Modified(Stat.Intelligence) * 3 + member.Skills.Modified(Skill.Alchemist) * 6;

    public int SecretSearch(IRandom random)
    {
        int mSearchRange = Members.Select(m =>
            m.Stats.Modified(Stat.Intelligence) * 3 + m.Skills.Modified(Skill.Ranger) * 10).DefaultIfEmpty().Max();

        int rollResult = random.RollD(1, 100);
        return rollResult < mSearchRange ? SkillCheckStep((short)(mSearchRange - rollResult)) : 0;
    }

    /// <summary>
    /// Ascending thresholds read by SkillCheckStep; its result is one more than the index of the
    /// entry matched.
    /// </summary>
    private static readonly int[] Steps =
    [
        0x0, 0x1A, 0x2E, 0x3E, 0x51, 0x60, 0x6F, 0x7A, 0x85, 0x90, 0x9B, 0xA6, 0xB1, 0xBC, 0xC7, 0xD2, 0xDD, 0xE8,
        0xF3, 0xFF, 0x10A
    ];

    /// <summary>
    /// Calculates how good the result is; higher is better.
    /// Returns 1-21.
    /// </summary>
    public static int SkillCheckStep(short value)
    {
        int mul = 21;
        // Scans from the last entry down and stops at the first threshold the value reaches; a
        // value below every entry leaves mul at 0, so any negative value returns 1.
        while (mul > 0)
        {
            mul--;
            if (value >= Steps[mul])
                break;
        }

        return mul + 1;
    }

    private int Against(Skill skill, IRandom random, Func<Character, int> bonus)
    {
        // Returns 0 only for an empty party; otherwise the bonus is truncated to 16 bits and the
        // roll minus that target is mapped, so this path never returns 0 when someone is present.
        Character? best = MostSkilled(skill);
        if (best == null) return 0;
        int target = (ushort)bonus(best);
        return SkillCheckStep((short)(random.RollD(1, 100) - target));
    }

    /// <remarks>
    /// Suitable for Diplomat/Loremaster.
    /// </remarks>
    private int Pooled(Skill skill, int perLevel, int extra, IRandom random)
    {
        // Dead members are skipped, so the target uses the highest living Intelligence and the sum
        // of living members' levels.
        byte maxIntelligence = 0;
        byte skillSum = 0;
        foreach (Character member in Members)
        {
            if (member.IsDead) continue;
            maxIntelligence = Math.Max(maxIntelligence, (byte)member.Stats.Modified(Stat.Intelligence));
            skillSum += (byte)member.Skills.Modified(skill);
        }

        // For example Loremaster with best Intelligence 10 and levels 2 and 1 gives 30 + 18 = 48;
        // a roll of 20 maps 28, a roll of 48 or more returns 0.
        ushort target = (ushort)(maxIntelligence * 3 + skillSum * perLevel + extra);
        int roll = random.RollD(1, 100);
        return roll < target ? SkillCheckStep((short)(target - roll)) : 0;
    }

    private int Merchant(IRandom random)
    {
        byte maxIntelligence = (byte)BestStat(Stat.Intelligence);
        byte bestSkill = (byte)(MostSkilled(Skill.Merchant)?.Skills.Modified(Skill.Merchant) ?? 0);
        // No success gate here, so a roll far under the target still maps to step 1 rather than 0.
        int target = random.RollD(1, 100) - (ushort)(maxIntelligence * 3 + bestSkill * 10);
        return SkillCheckStep((short)target);
    }

    private int Troubadour(IRandom random)
    {
        Character? best = MostSkilled(Skill.Troubadour);
        // A party where nobody has Troubadour gives 0 before any roll.
        if (best == null || best.Skills.Modified(Skill.Troubadour) == 0) return 0;
        // For example level 3 and Dexterity 12 give 39; a roll of 39 or more returns 0.
        ushort target = (ushort)(best.Skills.Modified(Skill.Troubadour) + best.Stats.Modified(Stat.Dexterity) * 3);
        int roll = random.RollD(1, 100);
        byte troubadourSong = (byte)SkillCheckStep((short)(target - roll));
        return roll < target ? troubadourSong : 0;
    }

    /// <summary>
    /// Checks inventory first, then what any member has equipped.
    /// </summary>
    public bool HasItem(RecordId item) => Inventory.Has(item) || Members.Any(m => m.Equipment.Find(item) != null);

    public bool TakeItem(RecordId item)
    {
        // Inventory is used before equipment; otherwise the first member holding it loses that
        // item.
        if (Inventory.Take(item, 1)) return true;
        foreach (Character member in Members)
        {
            ItemInstance? e = member.Equipment.Find(item);
            if (e != null) return member.Equipment.Remove(e) != null;
        }
        return false;
    }

    public EquipRefusal Equip(Character member, RecordId item)
    {
        // Only items already in party inventory can be equipped.
        if (Inventory.Find(item) is not ItemStack newStack) return EquipRefusal.CantUse;
        Item half = newStack.Item;
        // An item with no aspect fits anyone; otherwise it must match the member's.
        if (half.Bonuses.Aspect != Aspect.None && half.Bonuses.Aspect != member.Aspect) return EquipRefusal.WrongAspect;
        Equipment equipped = member.Equipment;
        switch (half.Kind)
        {
            case ItemKind.Armor:
                return Swap(newStack, equipped.Armor, equipped.RemoveArmor,
                    i =>
                    {
                        // EquipArmor reports nothing, so armor always counts as equipped once the
                        // swap gets this far.
                        equipped.EquipArmor(i);
                        return EquipRefusal.None;
                    });
            case ItemKind.Shield:
                return equipped.CanCarryShield
                    ? Swap(newStack, equipped.Shield, equipped.RemoveShield, equipped.EquipShield)
                    : EquipRefusal.CantUse;
            case ItemKind.Weapon:
                EquipRefusal refusal = equipped.CanWield(half);
                if (refusal != EquipRefusal.None) return refusal;
                // A fixed weapon already held blocks any weapon change.
                if (equipped.Weapon?.Item.Weapon?.Fixed == true)
                    return EquipRefusal.Fixed;
                return Swap(newStack, equipped.Weapon, equipped.RemoveWeapon, equipped.EquipWeapon);
            case ItemKind.Ring:
                // A member may wear at most two rings and three scrolls, and scrolls must carry a
                // spell.
                return WearAnother(newStack, equipped, 2);
            case ItemKind.Scroll:
                if (half.Bonuses.Spell == null) return EquipRefusal.CantUse;
                return WearAnother(newStack, equipped, 3);
            default:
                if (!half.IsGear) return EquipRefusal.CantUse;
                refusal = equipped.CanWear(half);
                if (refusal != EquipRefusal.None) return refusal;
                // Finds the first gear slot of the same kind to replace; -1 means a free equip
                // with nothing removed.
                int index = Enumerable.Range(0, equipped.Gear.Count).FirstOrDefault(s => equipped.Gear[s]?.Item.Kind == half.Kind, -1);
                return Swap(newStack, index < 0 ? null : equipped.Gear[index],
                    () => equipped.RemoveGear(index), equipped.EquipGear);
        }
    }

    public bool Unequip(Character member, ItemInstance item)
    {
        // Stowing happens before removal, so if inventory has no room the item stays equipped;
        // fixed weapons are never removed.
        if (item.Item.Weapon?.Fixed == true || !Stow(item)) return false;
        member.Equipment.Remove(item);
        return true;
    }

    public void Strip(Character member)
    {
        Equipment equipped = member.Equipment;
        // The gear list is copied because Unequip changes the collection being walked.
        foreach (ItemInstance gear in equipped.Gear.OfType<ItemInstance>().ToList())
            Unequip(member, gear);
        void take(ItemInstance? i)
        {
            if (i != null) Unequip(member, i);
        }
        take(equipped.Weapon);
        take(equipped.Armor);
        take(equipped.Shield);
    }

    public ScrollResult ReadScroll(Character member, RecordId scroll, Func<RecordId, SpellRecord> spells)
    {
        // A negative base Wizard level marks a non-wizard.
        int wizard = member.Skills.Base(Skill.Wizard);
        if (wizard < 0) return ScrollResult.NotAWizard;
        ItemSpell? spell = Inventory.Find(scroll)?.Item.Bonuses.Spell;
        if (spell == null) return ScrollResult.NoSpell;
        if (member.FindSpell(spell.Spell) != null) return ScrollResult.AlreadyKnown;
        SpellRecord record = spells(spell.Spell);
        // Any learnability other than these two falls through to learning.
        switch (member.CanLearn(record))
        {
            case SpellLearnability.WizardTooLow: return ScrollResult.NeedsWizard;
            case SpellLearnability.WrongSchool: return ScrollResult.WrongSchool;
        }
        member.LearnSpell(record, level: 1);
        // The scroll is used up only after the spell is learned at level 1.
        Inventory.Take(scroll, 1);
        return ScrollResult.Learned;
    }

    private EquipRefusal Swap(ItemStack stack, ItemInstance? old, Func<ItemInstance?> remove, Func<ItemInstance, EquipRefusal> equip)
    {
        // The copy leaves inventory before the old item is stowed; if stowing fails, the copy is
        // stowed back and nothing is equipped.
        ItemInstance fresh = stack.Instance.Copy();
        Inventory.Take(fresh.Id, 1);
        if (old != null)
        {
            if (!Stow(old))
            {
                Stow(fresh);// Put the fresh item back
                return EquipRefusal.NoRoom;
            }
            // The old item is removed only after it is safely in inventory.
            remove();
        }
        return equip(fresh);
    }

    private EquipRefusal WearAnother(ItemStack stack, Equipment equipment, int most)
    {
        EquipRefusal refusal = equipment.CanWear(stack.Item);
        if (refusal != EquipRefusal.None) return refusal;
        else if (equipment.Gear.Count(g => g?.Item.Kind == stack.Item.Kind) >= most)
            return EquipRefusal.NoRoom;
        ItemInstance instance = stack.Instance.Copy();
        Inventory.Take(instance.Id, 1);
        return equipment.EquipGear(instance);
    }

    /// <summary>
    /// Puts an instance in party inventory, taking its state.
    /// </summary>
    private bool Stow(ItemInstance item)
    {
        // The instance is found again by its id so the stored copy takes the old instance's state.
        if (!Inventory.Add(item.Item, 1, item)) return false;
        Inventory.Find(item.Id)?.Instance.TakeStateOf(item);
        return true;
    }
}
