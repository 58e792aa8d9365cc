using System.Linq;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary> Stateless arithmetic of casting (DOS 3:27–3:30). </summary>
public static class Casting
{
    /// <summary> Item spells carry their own level; a known spell's level is capped by the Wizard skill. </summary>
    public static int Level(Character caster, SpellSource source) => source.IsItem
        ? source.ItemLevel
        : Math.Min(source.Known?.Level ?? 0, caster.Skills.Modified(Skill.Wizard));

    public static int Cost(SpellRecord spell, int level) => Math.Max(1, spell.Stamina - level);

    /// <summary> DOS 3:28: single ignores level, half of level rounded up; an item, listing its level as 1, always 1. </summary>
    public static int TargetCount(SpellRecord spell, int level, int all) => spell.TargetCount switch
    {
        SpellTargetCount.All => all,
        SpellTargetCount.ByLevel => (level + 1) / 2,
        _ => 1
    };

    /// <summary> DOS 3:28: the spell's own range times the level, or just the level for a spell placed by its caster. </summary>
    public static float Reach(SpellRecord spell, int level) => spell.Placed ? level : level * spell.Range;

    public static CastRefusal Requirement(SpellRecord spell, Character target) => spell.Special switch
    {
        SpellSpecial.TrueName when !target.TrueName => CastRefusal.NeedsTrueName,
        SpellSpecial.Heavy when !target.Heavy => CastRefusal.TooLarge,
        SpellSpecial.SolarAspect when target.Aspect != Aspect.Solar => CastRefusal.NeedsSolar,
        SpellSpecial.LunarAspect when target.Aspect != Aspect.Lunar => CastRefusal.NeedsLunar,
        _ => CastRefusal.None
    };

    public static bool TimeAllows(SpellRecord spell, PartOfDay partOfDay) => spell.Special switch
    {
        SpellSpecial.Day => partOfDay != PartOfDay.Night,
        SpellSpecial.Night => partOfDay == PartOfDay.Night,
        _ => true
    };

    public static bool CanTarget(Combatant caster, SpellRecord spell, Combatant target)
    {
        if (target.Flags.HasFlag(CombatantFlags.Gone) || target.Sheet.IsDead)
            return false;
        var allied = target.Hostile == caster.Hostile;
        if (spell.TargetType == SpellTargetType.Enemy && allied
            || spell.TargetType == SpellTargetType.Party && !allied)
            return false;
        // A caster-bound spell reaches only its caster, and a spell's effect does not stack on itself.
        if (spell.TargetCount == SpellTargetCount.Self && target != caster
            || target.Sheet.HasEffect(spell.Id))
            return false;
        return Allows(spell.Filter, target.Sheet);
    }

    /// <summary> DOS 3:28: a filter's lists must hold, absent ones demand nothing. </summary>
    public static bool Allows(TargetFilter? filter, Character target) => filter is null
                                                                         || (filter.Entities?.Contains(target.Entity) ?? true)
                                                                         && !(filter.NotCategories?.Contains(target.Record.Category) ?? false);

    /// <summary>
    /// DOS 3:29: the caster's innate chance by time rules, scaled by level, character level and intelligence,
    /// the minimum always reached, and the Troubadour adjusting it (3:30).
    /// </summary>
    public static int Chance(Character caster, int level, CastChance rules, PartOfDay partOfDay, int moonPhase,
        int troubadour, bool hostile)
    {
        var time = caster.Aspect == Aspect.Lunar ? rules.ByMoon[Math.Clamp(moonPhase, 0, rules.ByMoon.Count - 1)] : rules.ByPartOfDay[(int)partOfDay];
        var raw = (ushort)(caster.Stats.Modified(Stat.Intelligence) * rules.Intelligence
                           + (byte)level * rules.Level
                           + caster.Stats.Base(Stat.Level) * rules.CharacterLevel);
        var chance = TroubadourScale((short)(int)(raw * time), troubadour, hostile);
        return (ushort)chance < rules.Minimum ? rules.Minimum : (ushort)chance;
    }

    public static int TroubadourScale(short chance, int troubadour, bool hostile) => (byte)troubadour == 0
        ? chance
        : (short)(int)(chance * (hostile ? 0.95f - (byte)troubadour * 0.01f : 1.05f + (byte)troubadour * 0.01f));

    /// <summary> DOS 3:30: a roll within a fifth of the chance, and no higher than the skill, is lowered by another d100. </summary>
    public static int AdjustRoll(int roll, int chance, int skill, IRandom random)
        => (short)roll <= MathF.Min(skill, (short)chance * 0.2f) ? (short)(roll - RandomExtensions.RollD(random, 1, 100)) : (short)roll;

    /// <summary> DOS 3:29: the roll is skipped if the target is listed, or if it is a willing ally the spell cannot harm. </summary>
    public static bool Resistable(SpellRecord spell, Combatant caster, Combatant target)
        => spell.NotResistedBy?.Contains(target.Entity) != true && spell.Resisted switch
        {
            Resisted.Always => true,
            Resisted.Opponents => target.Hostile != caster.Hostile,
            _ => false
        };

    /// <summary> DOS 3:29: the target's roll to resist the cast; the margin left, or null when the spell has no effect on it. </summary>
    public static int? Resist(Combatant caster, SpellRecord spell, Combatant target, int castMargin, int margin,
        ResistRoll rules, IRandom random)
    {
        var defence = target.Sheet;
        var percent = (short)(defence.Stats.Modified(Stat.Willpower) * rules.Willpower
                              + defence.Stats.Modified(Stat.Endurance) * rules.Endurance
                              + defence.Stats.Base(Stat.Level) * rules.Level);
        if (Ward(defence, spell.School) is { } ward and not 0)
            percent = (short)(percent + ward);
        // A spell with an aspect scales the percentage by whether target and caster share their aspect.
        if (spell.Aspect != default)
            percent = (short)(percent * (defence.Aspect == caster.Sheet.Aspect ? rules.SameAspect : rules.OtherAspect));
        var roll = (short)random.RollD(1, 100);
        if (roll > percent)
            return margin;
        var defeated = Party.SkillCheckStep((short)(percent - roll));
        if ((sbyte)castMargin > defeated && target.Mirror != 0)
        {
            var overflow = (short)((sbyte)castMargin - defeated);
            target.Mirror = overflow >= (byte)target.Mirror ? 0 : (byte)(target.Mirror - overflow);         // A mirror takes the excess margin.
            return null;
        }

        return defeated < (sbyte)castMargin ? (byte)(margin - defeated) : null;
    }

    /// <summary>
    /// DOS 4:16: the first WARD of the spell's school adds its amount, scaled by power, to the percentage
    /// resisting the spell.
    /// </summary>
    public static int Ward(Character target, MagicSchool school)
    {
        foreach (var effect in target.Effects)
            if (effect.Effects.OfType<WardEffect>().FirstOrDefault(w => w.School == school) is { } ward)
                return ward.Amount.At(effect.Power);
        return 0;
    }

    /// <summary>
    /// DOS 3:32: every resistance the target names in the spell's family multiplies the damage.
    /// </summary>
    public static float? ResistanceMultiplier(SpellRecord spell, IReadOnlyList<Element> elements, Character target)
    {
        float? multiplier = null;
        foreach (var resistance in target.Record.Resistances.Concat(target.Equipment.Resistances))
            if (Meets(resistance.Element, spell, elements))
                multiplier = (multiplier ?? 1) * resistance.Damage;
        return multiplier;
    }

    /// <summary> An element meets a spell by the spell's own nature — its aspect, school, or one it names itself. </summary>
    static bool Meets(Element element, SpellRecord spell, IReadOnlyList<Element> elements) => element switch
    {
        Element.Magic => true,
        Element.Solar => spell.Aspect == Aspect.Solar,
        Element.Lunar => spell.Aspect == Aspect.Lunar,
        Element.Chaos => spell.School == MagicSchool.Chaos,
        Element.Elemental => spell.School == MagicSchool.Elemental,
        Element.Naming => spell.School == MagicSchool.Naming,
        Element.Necromancy => spell.School == MagicSchool.Necromancy,
        Element.Star => spell.School == MagicSchool.Star,
        Element.Fire or Element.Earth or Element.Water or Element.Air => elements.Contains(element),
        _ => false
    };

    /// <summary> The dice, multiplied; a zero multiplier leaves nothing, any other never falls below one. </summary>
    public static int Damage(int dice, float? multiplier) => multiplier switch
    {
        null => dice,
        0 => 0,
        _ => Math.Max(1, (int)(short)(int)(dice * (float)multiplier))
    };
}
