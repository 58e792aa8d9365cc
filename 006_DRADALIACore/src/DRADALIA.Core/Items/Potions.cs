/*
 * Decides whether a party member can drink a potion and applies it, reading the potion's use flags
 * and effect list from its Gear record. Drink checks the inventory, asks CanDrink, lands the
 * effects through EffectLanding, then removes one potion.
 */
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Items;

public static class Potions
{
    public const uint Duration = 648000;
    public const int Margin = 255;

    /// <summary>
    /// Non-potions, and potions with no Gear record or no use flags, yield no flags, so every
    /// HasFlag test on them is false.
    /// </summary>
    public static PotionUse Use(Item item) => item.Kind == ItemKind.Potion
        ? item.Gear?.Use ?? default : default;

    public static bool IsFlask(Item item) => Use(item).HasFlag(PotionUse.Throw);
    public static bool IsFlask(ItemRecord potion)
        => potion.Kind == ItemKind.Potion && (potion.Use ?? default).HasFlag(PotionUse.Throw);

    public static DrinkResult CanDrink(Character member, Item potion,
        bool inBattle = false)
    {
        var effects = potion.Gear?.Effects;
        var need = inBattle ? PotionUse.DrinkInBattle : PotionUse.DrinkInTrek;
        // A missing record, an empty effect list, a throwing flask or the wrong context (battle or
        // trek) all report NotInTrek.
        if (potion.Gear is not { } drinkable || effects is not { Count: >= 1 }
            || IsFlask(potion) || !Use(potion).HasFlag(need)) return DrinkResult.NotInTrek;
        // A lasting potion is refused only while the member still carries an effect from this same
        // potion id; any other potion needs at least one effect that would change something.
        if (drinkable.Duration is not null && effects.Any(EffectRules.Lasting))
            return member.HasEffect(drinkable.Id) ? DrinkResult.NotNow : DrinkResult.Drunk;
        return effects.Any(e => WouldDo(member, e)) ? DrinkResult.Drunk : DrinkResult.NotNow;
    }

    private static bool WouldDo(Character member, Effect effect) => effect switch
    {
        HealEffect => member.Hp != member.MaxHp,
        CureEffect cure => member.Effects.Any(e => cure.Spells.Contains(e.Source)),
        DispelEffect dispel => member.Effects.Any(e => e.School == dispel.School),
        StaminaEffect => member.Stats.Modified(Stat.Stamina) < member.Stats.Base(Stat.Stamina),
        _ => true
    };

    public static DrinkResult Drink(Party party, Character member, Item item,
        IRandom random, Combatant? on = null, IMagicHost? host = null)
    {
        if (item.Kind != ItemKind.Potion || !party.Inventory.Has(item.Id))
            return DrinkResult.NotInTrek;
        var refused = CanDrink(member, item, on is not null);
        if (refused != DrinkResult.Drunk) return refused;
        var record = item.Gear!;
        var target = new EffectTarget(member, on, host);
        var landing = new Landing(record.Id, MagicSchool.None, 0, Margin, target,
            target, random) { RecordMargin = 0 };
        var result = EffectLanding.Land(record.Effects, record.Duration, landing);
        // The low eight bits of Dice are passed with 6 to RollD, and the roll is dealt to the
        // drinker.
        if (result.Dice is { } dice) member.TakeDamage(random.RollD(dice & 0xFF, 6), on);
        // One potion is taken only after the effects land; every refusal above leaves the
        // inventory untouched.
        party.Inventory.Take(item.Id, 1);
        return DrinkResult.Drunk;
    }
}
