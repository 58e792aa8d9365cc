using DRADALIA.Core.Characters;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Items;

/// <summary>
/// Crafting and healing. They pay what is charged: a healer's herb and
/// stamina whether the work lands or not
/// (<c>docs/items/ITEMS.md#the-smith-and-the-healer</c>).
/// </summary>
public static class Crafting
{
    public static readonly RecordId Alchemist = ((SkillId)Skill.Alchemist).Record;
    public static readonly RecordId Mechanic = ((SkillId)Skill.Mechanic).Record;

    /// <summary>
    /// The recipes <paramref name="member"/> may be offered: the physician's by
    /// the Alchemist skill, the others by the Mechanic skill and the stock in the
    /// share (<i>docs/items/ITEMS.md#how-it-works</i>).
    /// </summary>
    public static IEnumerable<RecipeRecord> Offered(
        Party party, Character member, IEnumerable<RecipeRecord> recipes)
        => recipes.Where(r => r.Skill == Alchemist
            ? r.Level <= member.Skills.Modified(Skill.Alchemist)
            : r.Skill == Mechanic && r.Level <= member.Skills.Base(Skill.Mechanic)
                && r.Ingredients.All(i => party.Inventory.Has(i.Item)));

    /// <summary>
    /// One attempt to work <paramref name="recipe"/>: a Mechanic recipe is
    /// worked as a protection (<see cref="MakeArmor"/>), any other is brewed
    /// (<see cref="Brew"/>).
    /// </summary>
    public static CraftResult Make(
        Party party, Character member, RecipeRecord recipe, IRandom random)
        => recipe.Skill == Mechanic
            ? MakeArmor(party, member, recipe, random)
            : Brew(party, member, recipe, random);

    /// <summary>
    /// One attempt to brew <paramref name="recipe"/>, taking its ingredients
    /// whether or not the brew works (<i>docs/items/ITEMS.md#crafting-a-potion</i>).
    /// </summary>
    public static CraftResult Brew(
        Party party, Character member, RecipeRecord recipe, IRandom random)
    {
        var inventory = party.Inventory;
        if (recipe.Ingredients.Any(i => inventory.Count(i.Item) < i.Count))
            return CraftResult.MissingIngredients;
        if (inventory.Count(recipe.Product) >= inventory.Catalog.Rules.StackLimit)
            return CraftResult.StackFull;

        foreach (var ingredient in recipe.Ingredients)
            inventory.Take(ingredient.Item, ingredient.Count);

        int skill = member.Skills.Modified(Skill.Alchemist);
        if (skill < recipe.Level)
            return CraftResult.TooLow;

        ushort points = (ushort)Party.AlchemistBonus(member);
        int roll = random.RollD(1, 100);
        if (roll >= points || Party.SkillCheckStep((short)(points - roll)) < recipe.Step)
            return CraftResult.Failed;

        return inventory.Add(recipe.Product)
            ? CraftResult.Made : CraftResult.StackFull;
    }

    /// <summary>
    /// One attempt to work an armour or shield
    /// (<c>docs/items/ITEMS.md#crafting-protection</c>). The work costs stamina
    /// whatever it puts down (<see cref="Containers.CheckAndPay"/>) and one of
    /// its metals.
    /// </summary>
    public static CraftResult MakeArmor(
        Party party, Character member, RecipeRecord recipe, IRandom random)
    {
        var inventory = party.Inventory;
        int skill = member.Skills.Modified(Skill.Mechanic);
        int points = (skill * 5 + member.Stats.Modified(Stat.Intelligence)
            + member.Stats.Modified(Stat.Dexterity) & short.MaxValue) * 2;
        int quality = Containers.CheckAndPay(member, points, Math.Max(5 - skill, 1), random);

        // The metal is spent, wrought or not — as a brew spends its ingredients.
        var metal = recipe.Ingredients[0].Item;
        if (!inventory.Has(metal))
            return CraftResult.MissingIngredients;
        inventory.Take(metal);
        if (quality < recipe.Step)
            return CraftResult.Failed;
        inventory.Add(recipe.Product);
        return CraftResult.Made;
    }

    /// <summary>
    /// Lay on hands: a fixed 3 stamina and no herb, restoring twice the
    /// Healer skill plus five hit points
    /// (<c>docs/items/ITEMS.md#spells-and-paid-services</c>).
    /// </summary>
    public static HealResult LayOnHands(Character healer, Character target, bool barred = false)
    {
        int before = target.Hp;
        if (before == target.MaxHp)
            return new HealResult(HealOutcome.AlreadyWell, 0);
        if (barred)
            return new HealResult(HealOutcome.Barred, 0);
        if (healer.Stats.Modified(Stat.Stamina) < 3)
            return new HealResult(HealOutcome.Failed, 0);

        healer.DrainStamina(3);
        target.Heal((ushort)(healer.Skills.Modified(Skill.Healer) * 2 + 5));
        short restored = (short)(target.Hp - before);
        return restored > 0
            ? new HealResult(HealOutcome.Healed, restored)
            : new HealResult(HealOutcome.Failed, 0);
    }

    /// <summary>
    /// Herb healing: one herb, a stamina charge by skill, a skill check against
    /// Intelligence and Healer, hit points restored by the check's step times
    /// four (<c>docs/items/ITEMS.md#spells-and-paid-services</c>). An
    /// empty herb purse fails before any stamina is owed; a failed check pays
    /// the stamina all the same.
    /// </summary>
    public static HealResult HerbHeal(
        Party party, Character healer, Character target, IRandom random, bool barred = false)
    {
        int skill = healer.Skills.Modified(Skill.Healer);
        short cost = (short)Math.Max(5 - skill, 1);
        int before = target.Hp;
        if (before == target.MaxHp)
            return new HealResult(HealOutcome.AlreadyWell, 0);
        if (!TakeHerb(party))
            return new HealResult(HealOutcome.NoHerb, 0);
        if (healer.Stats.Modified(Stat.Stamina) < cost)
            return new HealResult(HealOutcome.Failed, 0);
        if (barred)
            return new HealResult(HealOutcome.Barred, 0);

        healer.DrainStamina(cost);
        short points = (short)(healer.Stats.Modified(Stat.Intelligence) * 4 + skill * 11);
        short roll = (short)random.RollD(1, 100);
        if (roll >= points)
            return new HealResult(HealOutcome.Failed, 0);

        target.Heal((ushort)(Party.SkillCheckStep((short)(points - roll)) * 4));
        short restored = (short)(target.Hp - before);
        return restored != 0
            ? new HealResult(HealOutcome.Healed, restored)
            : new HealResult(HealOutcome.Failed, 0);
    }

    /// <summary>
    /// Herbal restoration: one herb, a stamina charge by skill, a skill check
    /// against Intelligence and Healer, the stat raised from its current value
    /// by the check's step times two — never past its base value
    /// (<c>docs/items/ITEMS.md#spells-and-paid-services</c>).
    /// </summary>
    public static HealResult Restore(
        Party party, Character healer, Character target, Stat stat, IRandom random)
    {
        if (!target.Stats.IsHurt(stat))
            return new HealResult(HealOutcome.AlreadyWell, 0);

        int skill = healer.Skills.Modified(Skill.Healer);
        short cost = (short)Math.Max(15 - skill, 0);
        if (!TakeHerb(party))
            return new HealResult(HealOutcome.NoHerb, 0);
        if (healer.Stats.Modified(Stat.Stamina) < cost)
            return new HealResult(HealOutcome.Failed, 0);

        healer.DrainStamina(cost);
        short points = (short)(healer.Stats.Modified(Stat.Intelligence) * 2 + skill * 5);
        int roll = random.RollD(1, 100);
        if (roll >= points)
            return new HealResult(HealOutcome.Failed, 0);

        // Capped at the stat's base value.
        short change = (short)(Party.SkillCheckStep((short)(points - roll)) * 2);
        int before = target.Stats.Modified(stat);
        if (target.Stats.Base(stat) < before + change)
            change = (short)(target.Stats.Base(stat) - before);
        target.Stats.ChangeCurrent(stat, (sbyte)change);
        int restored = target.Stats.Modified(stat) - before;
        return restored > 0
            ? new HealResult(HealOutcome.Healed, restored)
            : new HealResult(HealOutcome.Failed, 0);
    }

    private static bool TakeHerb(Party party)
        => party.Inventory.Take(party.Inventory.Catalog.Rules.Herb);
}
