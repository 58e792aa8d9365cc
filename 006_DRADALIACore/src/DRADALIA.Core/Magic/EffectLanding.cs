using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

internal static class EffectLanding
{
    /// <summary>
    /// Splits an effect list into its burst (blast and corrode), its lasting effects
    /// and its once-off parts. It lands the once-off parts and sends the burst through
    /// the host. Lasting effects are started once when there is no duration. With a
    /// duration, they go on the target as one record, and the stamina parts meant for
    /// the caster go on the caster.
    /// </summary>
    public static LandingResult Land(IReadOnlyList<Effect> effects, EffectDuration? duration, Landing landing)
    {
        var result = new LandingResult();
        BlastEffect? blast = null;
        CorrodeEffect? corrode = null;
        IMagicHost? host = landing.Target.Host;
        Combatant? combatant = landing.Target.Combatant;

        foreach (Effect effect in effects)
            switch (effect)
            {
                case BlastEffect b:
                    blast ??= b;
                    continue;
                case CorrodeEffect c:
                    corrode ??= c;
                    continue;
                default:
                    if (EffectRules.Lasting(effect))
                    {
                        if (duration is null)
                            StartOnce(effect, landing);
                        continue;
                    }

                    Once(effect, landing, result);
                    break;
            }

        if ((blast is not null || corrode is not null) && host is not null && combatant is not null)
        {
            var damage = landing.Blast ?? (blast is null ? 0 : Roll(blast.Dice, landing.Random));
            host.Burst(combatant, landing.Source, damage, blast?.Stamina ?? false, corrode?.Radius, landing.Centre);
        }

        if (duration is not null)
        {
            var rounds = duration.At(landing.Level);
            List<Effect> lasting = effects
                .Where(static e => EffectRules.Lasting(e) && e is not StaminaEffect { ToCaster: true })
                .ToList();
            EffectTarget target = landing.Target;
            if (lasting.Count > 0)
                target.Sheet.AddEffect(landing.Source, lasting, landing.Level, landing.School, landing.RecordMargin,
                                       rounds, target.Combatant, target.Host, landing.Random, false, true);

            // Stamina parts meant for the caster last on the caster.
            List<StaminaEffect>? shared = effects.OfType<StaminaEffect>().Where(static s => s.ToCaster).ToList();
            if (shared is { Count: >= 1 })
            {
                EffectTarget caster = landing.Caster;
                caster.Sheet.AddEffect(landing.Source, shared, landing.Level, landing.School, 0,
                                       rounds, caster.Combatant, caster.Host, landing.Random, false, true);
            }
        }

        return result;
    }

    /// <summary>
    /// Applies one of an effect list's once-off parts: damage, banishing, dispelling,
    /// curing, healing, fleeing, teleporting, sensing auras and revealing phases.
    /// </summary>
    public static void Once(Effect effect, Landing landing, LandingResult result)
    {
        EffectTarget target = landing.Target;
        Character sheet = target.Sheet;
        IMagicHost? host = target.Host;

        switch (effect)
        {
            case DamageEffect damage:
                result.Dice = (result.Dice ?? 0) + damage.Dice.At(landing.Level);
                break;
            case BanishEffect:
                result.Dice = (result.Dice ?? 0) + sheet.Hp;
                result.Banished = true;
                break;
            case DispelEffect dispel:
                result.Dispels++;
                if (Dispel(target, dispel.School, landing.Margin))
                    result.Dispelled++;
                break;
            case CureEffect cure:
                foreach (ActiveEffect active in sheet.Effects
                    .Where(e => cure.Spells.Contains(e.Source)
                           && (!cure.BeatsMargin || e.Margin < (byte)landing.Margin))
                    .ToList())
                    sheet.RemoveEffect(active, target.Combatant, host);
                break;
            case HealEffect heal when host is not { HealingBarred: true }:
            {
                var before = sheet.Hp;
                var percent = landing.Random.Range(heal.Low, heal.High) / 100f;
                sheet.Heal((ushort)(percent * sheet.MaxHp));
                result.Healed += sheet.Hp - before;
                break;
            }
            case FleeEffect when target.Combatant is { } combatant:
                host?.Flee(combatant);
                break;
            case TeleportEffect when landing.Caster.Combatant is { } caster:
                host?.Teleport(caster);
                break;
            case SenseAuraEffect when target.Combatant is { } aiming:
                host?.SenseAura(aiming, landing.Level);
                break;
            case RevealPhaseEffect reveal:
                host?.RevealPhase(reveal.Sun);
                break;
        }
    }

    /// <summary>
    /// Rolls a die expression; with no dice, only its flat part counts.
    /// </summary>
    public static int Roll(Dice dice, IRandom random) =>
        (dice.Count > 0 ? random.RollD(dice.Count, dice.Sides) : 0) + dice.Flat;

    /// <summary>
    /// Starts a lasting effect once, with no duration, on the target, or on the
    /// caster for a stamina part meant for the caster.
    /// </summary>
    private static void StartOnce(Effect effect, Landing landing)
    {
        EffectTarget on = effect is StaminaEffect { ToCaster: true }
            ? landing.Caster
            : landing.Target;
        var record = new ActiveEffect(landing.Source, [effect], landing.Level, landing.School,
                                      landing.RecordMargin, 0, false);
        EffectRules.Start(record, 0, on, landing.Random);
    }

    /// <summary>
    /// Removes every active effect of the school from the target, provided the margin
    /// times their number is at least the sum of their margins.
    /// </summary>
    private static bool Dispel(EffectTarget target, MagicSchool school, int margin)
    {
        if (school == MagicSchool.None)
            return false;

        List<ActiveEffect> active = target.Sheet.Effects.Where(e => e.School == school).ToList();
        if (active.Count == 0 || (uint)((byte)margin * active.Count) < (uint)active.Sum(static e => e.Margin))
            return false;

        foreach (ActiveEffect record in active)
            target.Sheet.RemoveEffect(record, target.Combatant, target.Host);
        return true;
    }
}

/// <summary>
/// The character an effect lands on, with its combatant and host when it is
/// taking part in an encounter.
/// </summary>
internal readonly record struct EffectTarget(Character Sheet, Combatant? Combatant, IMagicHost? Host);
