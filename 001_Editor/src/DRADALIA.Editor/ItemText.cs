using System.Collections.Generic;
using System.Globalization;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor;

/// <summary>The short descriptions the item slots show: what an item gives,
/// what's left in one and what each refusal or sale comes to. Text only;
/// naming records is the caller's.</summary>
public static class ItemText
{
    /// <summary>What an item gives, one phrase per bonus. <paramref name="name"/>
    /// names a stat, skill or spell.</summary>
    public static IEnumerable<string> Does(System.Func<RecordId, string> name, Item item)
    {
        var gift = item.Bonuses;
        if (gift.Aspect != Aspect.None) yield return $"only for the {gift.Aspect} aspect";
        if (item.Armor is { } armor)
        {
            // "+0;-0" gives a sign either way, e.g. 3 as "+3" and -2 as "-2". Zero never gets
            // here.
            if (armor.Protection != 0) yield return $"{armor.Protection:+0;-0} protection";
            if (armor.Dexterity != 0) yield return $"{armor.Dexterity:+0;-0} Dexterity";
            if (armor.Stealth != 0) yield return $"{armor.Stealth:+0;-0} Stealth";
        }
        if (item.Gear is { } gear)
        {
            if (gear.Protection != 0) yield return $"{gear.Protection:+0;-0} protection";
            if (gear.Damage != 0) yield return $"{gear.Damage:+0;-0} damage";
        }
        if (gift.Stat is { } stat)
            yield return item.BatteryCapacity is { } capacity
                ? $"a battery of {capacity} Stamina for spells"
                : $"{stat.Amount:+0;-0} {name(stat.Stat)}";
        if (gift.Skill is { } skill) yield return $"{skill.Amount:+0;-0} {name(skill.Skill)}";
        if (gift.Spell is { } spell)
            yield return $"casts {name(spell.Spell)} at level {spell.Level}, {spell.Charges} charge{(spell.Charges == 1 ? "" : "s")}";
        if (gift.Enchantment is { } weave)
            yield return $"{name(weave.Spell)} at level {weave.Level} " +
                (item.Kind == ItemKind.Weapon ? "as it strikes" : "while worn");
        if (gift.Resistance is { } ward)
            yield return $"takes {ward.Damage.ToString(CultureInfo.InvariantCulture)} × {ward.Element} damage";
    }

    /// <summary>What's left in one: a battery or a charge, past the default, so
    /// only the ones that are already used say so. Empty for plain items.</summary>
    public static string State(ItemInstance item)
    {
        var said = new List<string>();
        // A battery is shown only when it differs from the item's capacity, so a full one says
        // nothing.
        if (item.Battery is { } charge && charge != item.Item.BatteryCapacity)
            said.Add($"battery at {charge} of {item.Item.BatteryCapacity}");
        // Charges are compared with the spell's default. An item with charges but no spell bonus
        // always reports them.
        if (item.Charges is { } spent && spent != item.Item.Bonuses.Spell?.Charges)
            said.Add($"{spent} charges left");
        // The result is empty when neither differs.
        return string.Join(", ", said);
    }

    /// <summary>Equipping's refusals, in the words the status line shows.</summary>
    public static string Refusal(EquipRefusal refusal, Item item) => refusal switch
    {
        EquipRefusal.CantUse => item.Kind switch
        {
            ItemKind.Armor => "they have no shield skill",
            ItemKind.Weapon => $"they can't wield {item.Weapon!.Class} weapons",
            _ => "it isn't worn"
        },
        EquipRefusal.WrongAspect => $"it's only for the {item.Bonuses.Aspect} aspect",
        EquipRefusal.NeedsStrength => $"their base Strength is below {item.RequiredStrength}",
        EquipRefusal.NeedsIntelligence => $"their base Intelligence is below {item.RequiredIntelligence}",
        EquipRefusal.NoRoom => "they've no room for it",
        EquipRefusal.Fixed => "what it would replace can't be taken off",
        _ => ""
    };

    /// <summary>A trade's refusals, in the words the status line shows.</summary>
    public static string Trade(TradeResult result) => result switch
    {
        TradeResult.CantAfford => "The party can't afford it.",
        TradeResult.StackFull => "The party's stack of it is full.",
        TradeResult.InventoryFull => "The inventory has no slot for it.",
        TradeResult.Refused => "The shopkeeper won't buy it: it would sell for 1 gold or less.",
        TradeResult.NoneLeft => "There's none of it.",
        _ => ""
    };

    /// <summary>One item and its count, by name.</summary>
    public static string Stack(RecordId id, int count, ItemCatalog items)
        => (items.TryGet(id)?.Name ?? id.ToString()) + (count > 1 ? $" × {count}" : "");
}
