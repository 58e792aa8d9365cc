using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Characters;

/// <summary>
/// Trainers: the rules for raising what characters know. Skills and spells are priced in experience and gold, stats in
/// experience only.
/// </summary>
public static class Training
{
    /// <summary>
    /// What a student may be taught by this trainer, or every skill he has learnt when there is no trainer.
    /// </summary>
    public static IEnumerable<SkillId> SkillsOffered(Character student, Trainer? trainer)
        => trainer?.SkillsOffered ?? student.Skills.Learnt;

    /// <summary>The cost to train <paramref name="skill"/> another point, or why it cannot be trained.</summary>
    public static TrainingQuote QuoteSkill(Character student, SkillId skill, Trainer? trainer, uint gold)
    {
        CharacterRules rules = student.Rules;
        int have = student.Skills.Base(skill);
        // A skill with no points is priced at the first-level gold; otherwise the price comes from
        // the raw base value.
        uint gpPrice = (uint)(have > 0
            ? rules.GoldPrice(student.Skills.RawBase(skill))
            : rules.Training.FirstLevelGold);
        uint exp = Discount(student.Skills.TrainingCost(skill), trainer, rules);

        // Without a trainer nothing limits the level; 255 stands above any base value.
        int taught = trainer?.Skills.Base(skill) ?? 255;
        // A base of -1 marks a skill this character can never learn. The refusal is checked first,
        // but the quote still carries both prices.
        if (have == -1)
            return new TrainingQuote(TrainingRefusal.CantLearn, exp, gpPrice);
        if (taught <= have)
            return new TrainingQuote(TrainingRefusal.TrainerKnowsNoMore, exp, gpPrice);
        if (have >= rules[skill].BaseCap)
            return new TrainingQuote(TrainingRefusal.AtMost, exp, gpPrice);

        return Afford(student, trainer, exp, gpPrice, gold);
    }

    /// <summary>Train <paramref name="skill"/> a point, spending the student's experience and the party's gold.</summary>
    public static TrainingQuote TrainSkill(Character student, SkillId skill, Trainer? trainer, ref uint gold)
    {
        TrainingQuote quote = QuoteSkill(student, skill, trainer, gold);
        // A capped skill returns its quote without training or charging anything.
        if (!quote.Allowed || student.Skills.IsCapped(skill))
            return quote;

        int was = student.Skills.Base(skill);
        student.Skills.Train(skill, 1);
        // Nothing is spent when the rules raised the skill nothing.
        if (student.Skills.Base(skill) == was)
            return quote; //the rules raised it nothing

        // Only a true skill learnt from zero gets the item bonus.
        if (was == 0 && skill.IsSkill) student.Skills.Modify(skill, student.Equipment.SkillBonus(skill)); //learning a skill you lack brings its item bonus with it

        student.SpendableExp -= quote.Exp;
        gold -= quote.Gold;
        return quote;
    }

    public static TrainingQuote QuoteStat(Character student, Stat stat)
    {
        // A stat with no training cost can never be trained.
        if (student.Stats.TrainingCost(stat) is not int cost)
            return new TrainingQuote(TrainingRefusal.CantLearn, 0, 0);

        uint exp = (uint)cost;
        if (student.Stats.IsCapped(stat))
            return new TrainingQuote(TrainingRefusal.AtMost, exp, 0);
        return student.SpendableExp < exp
            ? new TrainingQuote(TrainingRefusal.CantAfford, exp, 0)
            : new TrainingQuote(TrainingRefusal.None, exp, 0);
    }

    /// <summary>Train <paramref name="stat"/> a point - stat training costs the character his experience, charges no gold, and is never discounted.</summary>
    public static TrainingQuote TrainStat(Character student, Stat stat)
    {
        TrainingQuote quote = QuoteStat(student, stat);
        if (!quote.Allowed)
            return quote;

        // Experience is spent only when the capped trained value actually changed.
        int capped = student.Stats.TrainedCapped(stat);
        student.Stats.Train(stat, 1);
        if (student.Stats.TrainedCapped(stat) != capped)
            student.SpendableExp -= quote.Exp;
        return quote;
    }

    /// <summary>A trainer teaches his list; without one, the student's own spells are offered.</summary>
    public static IEnumerable<SpellRecord> SpellsOffered(Character student, Trainer? trainer)
        => trainer?.Spells.Select(s => s.Spell) ?? student.Spells.Select(s => s.Spell);

    /// <summary>The cost of one rank of <paramref name="spell"/> - the first rank of one the student lacks, another rank of one he has.</summary>
    public static TrainingQuote QuoteSpell(Character student, SpellRecord spell, Trainer? trainer, uint gold)
    {
        CharacterRules rules = student.Rules;

        // a student who can never learn Wizard learns no spell
        if (student.Skills.Base(Skill.Wizard) == -1)
            return new TrainingQuote(TrainingRefusal.CantLearn, 0, 0);

        uint exp, gpPrice;
        LearnedSpell? has = student.FindSpell(spell.Id);
        if (has is not null)
        {
            // Without a trainer, a known spell's rank is unlimited by the teacher.
            int taught = trainer == null
                ? 255
                : trainer.Spells.FirstOrDefault(s => s.Spell.Id == spell.Id).Level;
            if (taught <= has.Level)
                return new TrainingQuote(TrainingRefusal.TrainerKnowsNoMore, 0, 0);
            if (has.Level >= rules.Training.SpellMaxLevel)
                return new TrainingQuote(TrainingRefusal.AtMost, 0, 0);

            // Another rank is priced from the rank already held.
            gpPrice = (uint)rules.GoldPrice(has.Level);
            exp = Discount(CharacterRules.TrainingCost(has.Level, spell.TrainingCost), trainer, rules);
        }
        else
        {
            // New spells are only learnt from a trainer.
            if (trainer is null)
                return new TrainingQuote(TrainingRefusal.CantLearn, 0, 0);
            // Any other learnability result goes on to pricing.
            switch (student.CanLearn(spell))
            {
                case SpellLearnability.WizardTooLow:
                    return new TrainingQuote(TrainingRefusal.WizardTooLow, 0, 0);
                case SpellLearnability.WrongSchool:
                    return new TrainingQuote(TrainingRefusal.WrongSchool, 0, 0);
            }
            gpPrice = (uint)rules.Training.FirstLevelGold;
            exp = Discount(spell.TrainingCost, trainer, rules);
        }

        return Afford(student, trainer, exp, gpPrice, gold);
    }

    /// <summary>Teach <paramref name="student"/> <paramref name="spell"/>'s next rank, charging and spending as <see cref="TrainSkill"/>.</summary>
    public static TrainingQuote TrainSpell(Character student, SpellRecord spell, Trainer? trainer,
        ref uint gold, out bool learnt)
    {
        learnt = false;
        TrainingQuote quote = QuoteSpell(student, spell, trainer, gold);
        if (!quote.Allowed)
            return quote;

        LearnedSpell? has = student.FindSpell(spell.Id);
        if (has is not null)
        {
            has.Level++;
        }
        else
        {
            student.LearnSpell(spell, 1);
            learnt = true;
        }
        student.SpendableExp -= quote.Exp;
        gold -= quote.Gold;
        return quote;
    }

    /// <summary><paramref name="price"/>, scaled by a trainer's <c>TrainerExp</c> share of it; unsigned, so a negative price wraps.</summary>
    private static uint Discount(int price, Trainer? trainer, CharacterRules rules)
        => (uint)((uint)price * (trainer == null ? 1f : rules.Training.TrainerExp));

    private static TrainingQuote Afford(Character student, Trainer? trainer, uint exp, uint gold, uint partyGold)
    {
        // No trainer counts as free. The quoted gold is zeroed, so a free quote reports 0 and
        // TrainSkill then subtracts nothing.
        bool free = trainer?.Free ?? true;
        if (free)
            gold = 0;
        if (student.SpendableExp < exp || (!free && partyGold < gold))
            return new TrainingQuote(TrainingRefusal.CantAfford, exp, gold);
        return new TrainingQuote(TrainingRefusal.None, exp, gold);
    }
}
