using System;
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Combat;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic
{
    // How a computer-controlled caster values a spell once the choice is theirs.
    public static class SpellValues
    {
        // What a working is worth, higher for the better. Zero is a spell that would do nothing here.
        public static int Value(MagicRules rules, SpellRecord spell, Combat.Combatant caster, IReadOnlyList<Combat.Combatant> candidates, IEnumerable<Combat.Combatant> inPlay, PartOfDay partOfDay)
        {
            var effects = spell.Effects ?? Array.Empty<Effect>();
            // The spell's own AiValue wins. Otherwise the spell takes the default for its first
            // effect's type. A spell with no effects is worth 0.
            var value = spell.AiValue is { } valued ? valued : effects.Count > 0 ? Default(rules, effects[0].GetType()) : 0;

            // Every effect must reach something for the spell to be worth casting.
            foreach (var effect in effects)
            {
                // If any one effect reaches nothing, the whole spell is worth 0, whatever its
                // value.
                var reaches = effect switch
                {
                    CureEffect cure => candidates.Any(c => c.Sheet.Effects.Any(e => cure.Spells.Contains(e.Source))),
                    CharmEffect or BanishEffect => spell.Filter is null || candidates.Any(c => Casting.Allows(spell.Filter, c.Sheet)),
                    PartOfDayEffect light => (partOfDay == PartOfDay.Night) != light.Night && Balance(light, caster, inPlay, partOfDay) > 0,
                    DispelEffect dispel => Harm(dispel.School, caster, candidates) > 0,
                    _ => true,
                };
                // Charm and banish with no filter count as reaching, even with no candidates.
                if (!reaches) return 0;
            }
            return value;
        }

        // The value a spell type takes when it's brought in without one of its own: the highest set on a spell that
        // opens with the same kind of effect, or zero.
        public static int Default(MagicRules rules, Type effect) =>
            rules.Spells.Where(s => s.AiValue is not null && s.Effects is { Count: >= 1 } list && list[0].GetType() == effect)
                .Select(s => s.AiValue!.Value).DefaultIfEmpty().Max();

        // One for each combatant in play whose standing with the present part of the day matches their side, less one
        // for each that doesn't.
        static int Balance(PartOfDayEffect light, Combat.Combatant caster, IEnumerable<Combat.Combatant> inPlay, PartOfDay partOfDay)
        {
            // Combatants with neither aspect are never favoured, so they count -1 on the caster's
            // side and +1 on the other side.
            var night = partOfDay == PartOfDay.Night;
            return inPlay.Sum(c =>
            {
                var favoured = c.Sheet.Aspect switch
                {
                    Aspect.Solar => !night,
                    Aspect.Lunar => night,
                    _ => false,
                };
                // At night, a Lunar ally counts +1, a Solar ally -1, and a Lunar enemy -1. The
                // caster counts too if it is in inPlay.
                return favoured == (c.Hostile == caster.Hostile) ? 1 : -1;
            });
        }

        // How much dispelling a school's timed effects from the candidates would help the caster's side.
        static int Harm(MagicSchool school, Combat.Combatant caster, IReadOnlyList<Combat.Combatant> candidates) =>
            candidates.Sum(c => c.Sheet.Effects.Where(e => e.School == school && e.Timer != uint.MaxValue).Sum(e => e.Harmful == (c.Hostile == caster.Hostile) ? 1 : -1));
    }
}
