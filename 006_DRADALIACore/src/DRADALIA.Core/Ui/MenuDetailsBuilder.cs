using System;
using System.Collections.Generic;
using System.Globalization;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using ItemRecord = DRADALIA.Plugins.Records.ItemRecord;

namespace DRADALIA.Core.Ui;

/// <summary>The detail page for the item selected in a menu, or one that accompanies it</summary>
/// <remarks>
///   <para>
///     The lines lead, with the footer along the bottom: a wizard's note begins at
///     <see cref="WizardTop" />, and the totals of what wearing a piece of armour would do
///     end at <see cref="TotalsBottom" />.
///   </para>
///   <para>
///     The page is built from the menu text, the item's own record, and the other records
///     it points at, which are looked up by their ids through the functions and catalogue given.
///   </para>
/// </remarks>
public static class MenuDetailsBuilder
{
    /// <summary>The colour the text of the detail pages is drawn in</summary>
    public static readonly Rgba TextColor = new(130, 80, 80);

    /// <summary>The colour of a figure that would go up</summary>
    public static readonly Rgba Gain = new(0, 128, 0);

    /// <summary>As <see cref="Gain" />, for a figure that would go down</summary>
    public static readonly Rgba Loss = new(128, 0, 0);

    /// <summary>Where the wizard's note begins on the detail page, below the lines above it</summary>
    public const int WizardTop = 187;

    /// <summary>Where the footer of totals ends on the detail page</summary>
    public const int TotalsBottom = 213;

    /// <summary>The size a spell's reagent is drawn at, a little below the text either side of it</summary>
    public const int ReagentIcon = 9;

    /// <summary>The detail page for the item <paramref name="instance" />, and what it would change for a character</summary>
    /// <remarks>
    ///   A weapon or a piece of armour has the figures it describes; a spell book has no
    ///   page at all; a few kinds of item show their description, and a gem the wizard
    ///   level its spell needs; anything else shows its figures and bonuses.
    /// </remarks>
    public static MenuDetails? Item(ItemInstance instance, Character? wearer, MenuText text,
        Func<RecordId, SpellRecord?> spells, ItemCatalog items)
    {
        Item item = instance.Item;
        if (item.Weapon is { } weapon)
            return Weapon(instance, weapon, text, spells, wearer);

        if (item.Armor is { } armor)
            return Armor(instance, armor, text, spells, wearer);

        if (item.Kind == ItemKind.Key)
            return null;

        if (item.Kind is not (ItemKind.Ring or ItemKind.Potion or ItemKind.Scroll))
            return Gear(instance, text, spells);

        if (item.Gear?.Description is not { } description)
            return null;

        var lines = new List<DetailLine>();

        if (item.Kind == ItemKind.Scroll && item.Bonuses.Spell?.Spell is { } spell &&
            spells(spell) is { } record)
            lines.Add(Line(Format(text[533], record.Wizard)));

        return new MenuDetails(item.Icon, item.Name, new[] { Wrapped(description) }, lines,
            lines.Count > 0 ? WizardTop : null);
    }

    /// <summary>The detail page for a stat, which is its description alone</summary>
    /// <remarks>Nothing here depends on the character, so there are none of them to pass.</remarks>
    public static MenuDetails Stat(StatRecord stat) =>
        new(null, null, new[] { Wrapped(stat.Description ?? "") }, Array.Empty<DetailLine>());

    /// <summary>The detail page for a skill</summary>
    public static MenuDetails Skill(SkillRecord skill) =>
        new(null, null, new[] { Wrapped(skill.Description ?? "") }, Array.Empty<DetailLine>());

    /// <summary>The detail page for a spell</summary>
    public static MenuDetails Spell(SpellRecord spell, MenuText text, ItemCatalog? items)
    {
        var lines = new List<DetailLine>();

        if (spell.Wizard != 0)
            lines.Add(Line(Format(text[533], spell.Wizard)));

        if (Reagent(spell.Reagent, items) is (var icon, var name))
            lines.Add(new DetailLine(new DetailPiece[] { new DetailText(text[534], TextColor), new DetailImage(icon, ReagentIcon), new DetailText(name, TextColor) }, Array.Empty<DetailPiece>()));

        return new MenuDetails(spell.Icon, spell.Name, spell.Description is { } description
            ? new[] { Wrapped(description) } : Array.Empty<DetailLine>(), lines, lines.Count > 0 ? WizardTop : null);
    }

    /// <summary>The detail page for a weapon</summary>
    /// <remarks>
    ///   The lines are the skill it is struck with, the figures the weapon carries in its
    ///   record, and the bonuses of the instance.
    /// </remarks>
    private static MenuDetails Weapon(ItemInstance instance, WeaponRecord weapon, MenuText text,
        Func<RecordId, SpellRecord?> spells, Character? wearer)
    {
        var lines = new List<DetailLine>
        {
            Pair(text[535], SkillName(wearer, SkillId.FromRecord(WeaponSkill(weapon.Class)))),
        };

        AspectLine(lines, weapon.Bonuses.Aspect, text);

        if (weapon.RequiredStrength != 0)
            lines.Add(Pair(text[537], Num(weapon.RequiredStrength)));

        lines.Add(Pair(text[538], Num(weapon.Hit)));
        lines.Add(Pair(text[539], Num(weapon.Damage)));
        Bonuses(lines, instance, text, spells, wearer);

        return new MenuDetails(instance.Item.Icon, instance.Item.Name, lines, Array.Empty<DetailLine>());
    }

    /// <summary>The detail page for a piece of armour, with the wearer's totals now and with it worn</summary>
    private static MenuDetails Armor(ItemInstance instance, ArmorRecord armor, MenuText text,
        Func<RecordId, SpellRecord?> spells, Character? wearer)
    {
        var lines = new List<DetailLine>();

        AspectLine(lines, armor.Bonuses.Aspect, text);
        lines.Add(Pair(text[544], Num(armor.Protection)));

        if (armor.Slot == ArmorSlot.Shield)
            lines.Add(Pair(text[545], Num(armor.Defense)));

        lines.Add(Pair(text[546], Plus(armor.Dexterity)));
        lines.Add(Pair(text[547], Plus(armor.Stealth)));
        Bonuses(lines, instance, text, spells, wearer);

        var footer = new List<DetailLine>();

        // The protection and defence the wearer has now, and what they would be with this piece
        // worn in place of the one in its slot
        if (wearer is { } worn)
        {
            Equipment equipment = worn.Equipment;
            int protection = equipment.ArmorProtection, protecting = protection;

            if (armor.Slot == ArmorSlot.Body || equipment.CanCarryShield)
            {
                ItemInstance? worn2 = armor.Slot == ArmorSlot.Body ? equipment.Armor : equipment.Shield;

                protecting = protection - (worn2?.Item.Armor?.Protection ?? 0) + armor.Protection;
            }

            int defense = equipment.ShieldDefense, defending = armor.Slot == ArmorSlot.Shield && equipment.CanCarryShield
                ? armor.Defense : defense;

            footer.Add(Total(text[549], protection, protecting));
            footer.Add(Total(text[548], defense, defending));
        }

        return new MenuDetails(instance.Item.Icon, instance.Item.Name, lines, footer,
            null, footer.Count > 0 ? TotalsBottom : null);
    }

    /// <summary>The detail page for anything else carried</summary>
    private static MenuDetails Gear(ItemInstance instance, MenuText text,
        Func<RecordId, SpellRecord?> spells)
    {
        Item item = instance.Item;
        ItemRecord? gear = item.Gear;
        var lines = new List<DetailLine>();

        AspectLine(lines, item.Bonuses.Aspect, text);
        lines.Add(Pair(text[550], Num(item.RequiredIntelligence)));

        if (item.RequiredStrength != 0)
            lines.Add(Pair(text[537], Num(item.RequiredStrength)));

        lines.Add(Pair(text[539], PlusNonzero(gear?.Damage ?? 0)));
        lines.Add(Pair(text[544], PlusNonzero(gear?.Protection ?? 0)));
        Bonuses(lines, instance, text, spells, null, item.Kind == ItemKind.Wand);

        return new MenuDetails(item.Icon, item.Name, lines, Array.Empty<DetailLine>());
    }

    /// <summary>The lines for an item's bonuses</summary>
    /// <remarks>
    ///   In order: a stat, a skill, an enchantment, a spell it casts with its charges where
    ///   <paramref name="charges" /> is set, and what it resists.  The stat and skill are
    ///   named from <paramref name="wearer" />'s rules where there is a wearer.
    /// </remarks>
    private static void Bonuses(List<DetailLine> lines, ItemInstance instance, MenuText text,
        Func<RecordId, SpellRecord?> spells, Character? wearer, bool charges = false)
    {
        GearBonuses bonuses = instance.Item.Bonuses;

        if (bonuses.Stat is { } stat)
        {
            // A stamina bonus shows the instance's battery, where it has one, in place of the record's amount
            bool stamina = stat.Stat == Items.Item.StaminaStat;

            lines.Add(Pair(stamina ? text[540] : NameOf(stat.Stat, wearer),
                Plus(stamina ? instance.Battery ?? stat.Amount : stat.Amount)));
        }

        if (bonuses.Skill is { } skill)
            lines.Add(Pair(SkillName(wearer, SkillId.FromRecord(skill.Skill)) ?? skill.Skill.Key,
                Plus(skill.Amount)));

        if (bonuses.Enchantment is { } enchantment)
        {
            lines.Add(Line(text[541]));
            lines.Add(Line(spells(enchantment.Spell)?.Name ?? enchantment.Spell.ToString(), indent: true));
        }

        if (bonuses.Spell is { } casted)
        {
            lines.Add(Line(text[542]));
            lines.Add(Line(spells(casted.Spell)?.Name ?? casted.Spell.ToString(), indent: true));

            // The charges left on the instance, or else the record's, where any remain
            int charged = instance.Charges ?? casted.Charges;
            if (charges && charged != 0)
                lines.Add(Pair(text[551], Num(charged)));
        }

        if (bonuses.Resistance is { Element: not Element.None } resistance)
        {
            lines.Add(Line(text[543]));

            // The element, and beside it the share of damage kept out, as a whole percentage
            lines.Add(new DetailLine(new DetailPiece[] { new DetailText(resistance.Element.ToString(), TextColor) },
                new DetailPiece[] { new DetailText(
                    ((1 - resistance.Damage) * 100).ToString("0", CultureInfo.InvariantCulture), TextColor) }, true));
        }
    }

    /// <summary>A line with the icon of an item's magic aspect, where it has one</summary>
    private static void AspectLine(List<DetailLine> lines, Aspect aspect, MenuText text)
    {
        if (MenuImages.AspectIcon(aspect) is { } icon)
            lines.Add(new DetailLine(new DetailPiece[] { new DetailText(text[536], TextColor) }, new DetailPiece[] { new DetailImage(icon) }));
    }

    /// <summary>A total now and with the item worn, the latter coloured for which way it went</summary>
    private static DetailLine Total(string label, int now, int withIt) => new(
        new DetailPiece[] { new DetailText(label, TextColor) },
        new DetailPiece[] { new DetailText(Num(now), TextColor), new DetailText("(" + Num(withIt) + ")",
            withIt > now ? Gain : withIt < now ? Loss : TextColor) });

    /// <summary>The icon and the name of the item a spell's <paramref name="reagent" /> stands for, if any</summary>
    private static (RecordId Icon, string Name)? Reagent(Reagent reagent, ItemCatalog? items)
    {
        if (items is null)
            return null;

        if (reagent switch
        {
            Plugins.Records.Reagent.Spice => items.Rules.Spice,
            Plugins.Records.Reagent.Herb => items.Rules.Herb,
            Plugins.Records.Reagent.Gemstone => items.Rules.Gemstone,
            _ => (RecordId?)null,
        } is not { } id || items.TryGet(id) is not { } item)
            return null;

        return (item.Icon, item.Name);
    }

    /// <summary>The record id of the skill a <paramref name="weapon" /> is struck with</summary>
    private static RecordId WeaponSkill(WeaponClass weapon) =>
        RecordId.Decimal("weaponskill", (int)weapon);

    /// <summary>What <paramref name="character" />'s rules call <paramref name="skill" />, or the skill itself where there is no character</summary>
    private static string SkillName(Character? character, SkillId skill) =>
        character?.Rules[skill].Name ?? skill.ToString();

    /// <summary>The stat a record id names, by its number or by its own name</summary>
    private static string NameOf(RecordId stat, Character? character) =>
        character is not null && int.TryParse(stat.Key, out int number) && number < 7
            ? character.Rules[(Stat)number].Name
            : int.TryParse(stat.Key, out number) ? ((Stat)number).ToString() : stat.Key;

    /// <summary>An unwrapped line of one text</summary>
    private static DetailLine Line(string text, bool indent = false) =>
        new(new DetailPiece[] { new DetailText(text, TextColor) }, Array.Empty<DetailPiece>(), indent);

    /// <summary>A line of one text, wrapped to the page's width</summary>
    private static DetailLine Wrapped(string text) =>
        new(new DetailPiece[] { new DetailText(text, TextColor) }, Array.Empty<DetailPiece>(), Wrap: true);

    /// <summary>A line of one text a column apart from another</summary>
    private static DetailLine Pair(string left, string? right) =>
        new(new DetailPiece[] { new DetailText(left, TextColor) },
            right is null ? Array.Empty<DetailPiece>() : new DetailPiece[] { new DetailText(right, TextColor) });

    /// <summary>A bonus in brackets, with a plus sign where it is positive</summary>
    private static string Plus(int value) => value > 0 ? "(+" + Num(value) + ")" : "(" + Num(value) + ")";

    /// <summary>As <see cref="Plus" />, but with a plus sign on any figure other than zero</summary>
    private static string PlusNonzero(int value) => value != 0 ? "(+" + Num(value) + ")" : "(" + Num(value) + ")";

    /// <summary>The text with its <c>%d</c> replaced by the figure</summary>
    private static string Format(string format, int value) => format.Replace("%d", Num(value), StringComparison.Ordinal);

    /// <summary>A number, in invariant culture</summary>
    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);
}
