using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary>
/// Start and End form pairs: each change Start makes is undone by the matching case in End, under
/// the same guard.
/// </summary>
internal static class EffectRules
{
    /// <summary>
    /// The effects that run for their duration rather than applying at once.
    /// </summary>
    public static bool Lasting(Effect effect) =>
        effect is StatEffect or SkillEffect or ProtectionEffect or WardEffect
               or DamagePerRoundEffect or PoisonEffect or HealPerRoundEffect or ImmobiliseEffect
               or CharmEffect or FieldRadiusEffect or MoraleEffect or StaminaEffect
               or WeatherEffect or PartOfDayEffect or CheatDeathEffect or ReflectEffect
               or DrainStatEffect;

    /// <summary>
    /// Whether an effect works against what it reaches. That is either a negative
    /// amount at the given power, or a kind that always harms.
    /// </summary>
    public static bool Harmful(Effect effect, int power)
    {
        switch (effect)
        {
            case StatEffect stat:
                return stat.Amount.At(power) < 0;
            case FieldRadiusEffect field:
                return field.Amount.At(power) < 0;
            case MoraleEffect morale:
                return morale.Amount.At(power) < 0;
            // Stamina given to the caster falls through to the default, so it never counts as
            // harmful.
            case StaminaEffect { ToCaster: false } stamina:
                return stamina.Amount.At(power) < 0;
            case ProtectionEffect protection:
                return protection.Amount.At(power) < 0;
            case CharmEffect or ImmobiliseEffect or DamagePerRoundEffect or PoisonEffect
                or DrainStatEffect:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether the target is immune to an effect. That happens when an immobilise
    /// lists the target's kind, or when a morale effect meets a target with no morale.
    /// </summary>
    public static bool Refuses(Effect effect, EffectTarget target)
    {
        switch (effect)
        {
            // An immobilise with no immune list is never refused, and only a target with a
            // combatant can be immune.
            case ImmobiliseEffect { Immune: { } immune }:
                return target.Combatant is not null
                    && immune.Contains(target.Sheet.Entity);
            case MoraleEffect:
                // Targets without a combatant, or whose combatant has no morale, refuse every
                // morale effect.
                return target.Combatant?.Morale is null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Starts the effect at <paramref name="index"/> of a lasting record on its target.
    /// </summary>
    public static void Start(ActiveEffect record, int index, EffectTarget target, IRandom random)
    {
        Character sheet = target.Sheet;
        var power = record.Power;
        switch (record.Effects[index])
        {
            case StatEffect stat:
                sheet.AddStat(StatId.FromRecord(stat.Stat), stat.Amount.At(power));
                break;
            case SkillEffect skill:
                sheet.Skills.Modify(SkillId.FromRecord(skill.Skill), skill.Amount.At(power));
                break;
            // Potions skip the protection change here, and End skips it for them too, so the two
            // stay balanced.
            case ProtectionEffect protection when !record.IsPotion:
                sheet.Protection = (byte)(sheet.Protection + protection.Amount.At(power));
                break;
            case ImmobiliseEffect when target.Combatant is { } caster:
                caster.Flags &= ~CombatantFlags.Active;
                break;
            case CharmEffect when target.Combatant is { } target_:
                // XOR flips the hostile flag, and End flips it again, so a charm turns foe into
                // ally and back.
                target_.Flags ^= CombatantFlags.Hostile;
                break;
            case MoraleEffect morale when target.Combatant is { Morale: { } current } combatant:
            {
                var amount = morale.Amount.At(power);
                // A drop is clamped so morale does not fall below zero. For example, current 3 and
                // amount -5 give a change of -3 and morale 0.
                var change = amount < 0 ? -Math.Min(-amount, current) : amount;
                combatant.Morale = current + change;
                combatant.MoraleCheckDue = true;
                // The applied change is stored so End can subtract exactly what was applied, not
                // the full amount.
                record.Amounts[index] = change;
                break;
            }
            case StaminaEffect s:
                StartStamina(s, power, sheet);
                break;
            case WeatherEffect { During: { } weatherClass } when target.Host is { } host:
                host.HoldWeatherClass(weatherClass);
                break;
            case PartOfDayEffect night when target.Host is { } host:
            {
                // A new hold on the part of the day ends any held opposite one.
                foreach (Combatant foe in host.Combatants)
                    foreach (ActiveEffect held in foe.Sheet.Effects
                                 .Where(e => e.Effects.OfType<PartOfDayEffect>().Any(o => o.Night != night.Night))
                                 .ToList())
                        foe.Sheet.RemoveEffect(held, foe, host);
                host.HoldPartOfDay(night.Night ? PartOfDay.Night : PartOfDay.Midday);
                break;
            }
            case ReflectEffect reflect when target.Combatant is { } target_:
                target_.Mirror = (byte)(target_.Mirror + reflect.Amount.At(power));
                break;
            case DrainStatEffect drain:
            {
                // A single die over the list size, less one, picks a zero-based index into the
                // listed stats.
                Stat stat = StatId.FromRecord(drain.Stats[random.RollD(1, drain.Stats.Count) - 1]);
                byte loss = (byte)(random.RollD(drain.Dice.Count, drain.Dice.Sides) + drain.Dice.Flat);
                sheet.Stats.ChangeBase(stat, -loss);
                // The loss and the drained stat are kept on the record.
                record.Amounts[index] = loss;
                record.DrainedStat = (int)stat;
                break;
            }
        }
    }

    /// <summary>
    /// Starts a stamina effect. It either raises the maximum, or restores stamina to
    /// its base, or lowers the current total no further than zero. Otherwise it lifts
    /// the current total toward the base without passing it.
    /// </summary>
    private static void StartStamina(StaminaEffect stamina, int power, Character sheet)
    {
        var amount = stamina.Amount.At(power);
        if (stamina.RaisesMaximum)
            sheet.AddStat(Stat.Stamina, amount);
        else if (stamina.ToBase)
            sheet.RestoreStamina(false);
        else if (amount < 0)
            sheet.Stats.ChangeCurrent(Stat.Stamina, -Math.Min(-amount, sheet.Stats.Modified(Stat.Stamina)));
        else
        {
            // A rise never passes the base. For example, base 20, current 15 and amount 8 give +5.
            var spare = sheet.Stats.Base(Stat.Stamina) - sheet.Stats.Modified(Stat.Stamina);
            sheet.Stats.ChangeCurrent(Stat.Stamina, Math.Min(amount, spare));
        }
    }

    /// <summary>
    /// Applies one round of a lasting effect: damage, poison, healing, and the
    /// attempt to escape a hold. Returns <c>false</c> when the character breaks
    /// free of a hold.
    /// </summary>
    public static bool Round(ActiveEffect record, int index, EffectTarget target,
                             PartOfDay partOfDay, IRandom random,
                             ref int damage, ref int healed)
    {
        Character sheet = target.Sheet;
        switch (record.Effects[index])
        {
            case DamagePerRoundEffect damage_:
            {
                var amount = random.RollD(damage_.Dice.Count, damage_.Dice.Sides) + damage_.Dice.Flat;
                // If the roll exceeds the remaining Hp, no damage is dealt that round. For
                // example, Hp 4 and a roll of 6 deal nothing.
                if (amount != 0 && amount <= sheet.Hp)
                {
                    sheet.TakeDamage(amount, target.Combatant);
                    damage += amount;
                }

                break;
            }
            case PoisonEffect poison:
            {
                // Poison is capped at current endurance and taken from endurance. The round is
                // skipped when Hp is below that amount.
                var amount = Math.Min(poison.Amount.At(record.Power),
                                      sheet.Stats.Modified(Stat.Endurance));
                if (sheet.Hp < amount)
                    break;
                damage += amount;
                sheet.Stats.ChangeCurrent(Stat.Endurance, -amount);
                break;
            }
            // This case must stay before the general heal case, or day-only healing would also run
            // at night.
            case HealPerRoundEffect { DayOnly: true } when partOfDay == PartOfDay.Night:
                break;
            case HealPerRoundEffect heal:
                // The heal amount comes from the record's margin, not from the effect.
                sheet.Heal((byte)record.Margin);
                healed += record.Margin;
                break;
            case ImmobiliseEffect { Escape: > 0 } hold:
            {
                // The chance is Escape times strength, compared with a d100 roll. For example, 3 ×
                // 12 = 36 against a roll of 20 passes a margin of 16 to the skill check. A nonzero
                // step means the character breaks free.
                var chance = hold.Escape * sheet.Stats.Modified(Stat.Strength);
                var d = random.RollD(1, 100);
                if (d < chance && Party.SkillCheckStep((short)(chance - d)) != 0) return false;
                break;
            }
        }

        return true;
    }
    /// <summary>
    /// Ends the effect at <paramref name="index"/> of a lasting record: undoes what its start
    /// changed, and lets go of what it held.
    /// </summary>
    public static void End(ActiveEffect record, int index, EffectTarget target)
    {
        Character sheet = target.Sheet;
        var power = record.Power;
        switch (record.Effects[index])
        {
            case StatEffect stat:
                sheet.AddStat(StatId.FromRecord(stat.Stat), -stat.Amount.At(power));
                break;
            case SkillEffect skill:
                sheet.Skills.Modify(SkillId.FromRecord(skill.Skill), -skill.Amount.At(power));
                break;
            case ProtectionEffect protection when !record.IsPotion:
                sheet.Protection = (byte)(sheet.Protection - protection.Amount.At(power));
                break;
            case ImmobiliseEffect when target.Combatant is { } held:
                held.Flags |= CombatantFlags.Active;
                break;
            case CharmEffect when target.Combatant is { } charmed:
                charmed.Flags ^= CombatantFlags.Hostile;
                break;
            case MoraleEffect when target.Combatant is { Morale: { } current } combatant:
                // Subtracting the stored change means a clamped drop gives back only what it took.
                combatant.Morale = current - record.Amounts[index];
                combatant.MoraleCheckDue = true;
                break;
            // Only a raised maximum is reversed. Restored or lowered stamina stays as it is.
            case StaminaEffect { RaisesMaximum: true } stamina:
                sheet.AddStat(Stat.Stamina, -stamina.Amount.At(power));
                break;
            case WeatherEffect weather when target.Host is { } host:
                host.ReleaseWeatherClass(weather.During is not null, weather.AtEnd);
                break;
            case PartOfDayEffect when target.Host is { } host:
                host.ReleasePartOfDay();
                break;
            case ReflectEffect reflect when target.Combatant is { } mirrored:
                mirrored.Mirror = (byte)(mirrored.Mirror - reflect.Amount.At(power));
                break;
        }
    }
}
