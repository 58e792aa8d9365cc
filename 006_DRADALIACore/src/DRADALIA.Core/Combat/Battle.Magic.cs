/*
 * Runs the spell and potion side of a battle round: a shadow's draining aura and the states that
 * end the battle when it dissipates or merges, drinking and throwing flasks, troubadour
 * performances, healing, the aura readout and spell reach checks. The shadow path runs ShadowAura
 * or CheckShadowMerge into ShadowDissipates, which picks ShadowMerge or ShadowVanish; the step
 * methods then finish the battle through EndAs. A flask throw is split in two: ThrowFlask rolls to
 * hit and stores BlastCell and the thrower's Damage, and FlaskExplosion later lands the potion's
 * effects, which call back into IMagicHost.Burst. _blastTarget and _blastTaken carry the direct
 * target's loss from Burst back to FlaskExplosion.
 */
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using System.Numerics;
using static System.Globalization.CultureInfo;
using TargetCount = DRADALIA.Plugins.Records.SpellTargetCount;

namespace DRADALIA.Core.Combat;

/// <summary>The shadow, flasks, potions, performances, healing, the aura readout and spell targeting.</summary>
public sealed partial class Battle : IMagicHost
{
    /// <summary>The shadow drains everyone within its radius each round. Returns true when it dissipates.</summary>
    internal bool ShadowAura()
    {
        // With no shadow in the battle there is nothing to drain and nothing to dissipate.
        if (Shadow is not { } shadow)
        {
            return false;
        }

        var rule = ShadowRules;
        var hasItem = PartyHasShadowItem;
        // Without the shadow item the shadow has a round limit: once ShadowRounds reaches
        // VanishRounds it dissipates before draining anyone. With the item the counter stays put,
        // and only a drain that would empty someone's Hp ends it.
        if (!hasItem)
        {
            if (ShadowRounds >= rule.VanishRounds)
            {
                ShadowDissipates();
                return true;
            }

            ShadowRounds++;
        }

        for (var i = 0; i < InPlay; i++)
        {
            var c = _slots[i];
            // Skips empty slots, the shadow itself, gone or dead combatants, and Chaos-category
            // entities.
            if (c is null || ReferenceEquals(c, shadow) || c.Gone || c.Sheet.IsDead
                || c.Sheet.Record.Category == EntityCategory.Chaos)
            {
                continue;
            }

            // A combatant at or beyond the radius is untouched; the drain falls off linearly
            // inside it.
            var distance = Vector2.Distance(c.Cell, shadow.Cell);
            if (rule.Radius <= distance)
            {
                continue;
            }

            // Example: radius 5 and distance 2 give a drain of 3, squared to 9 without the item
            // and left at 3 with it.
            var drain = rule.Radius - distance;
            if (!hasItem)
            {
                drain *= drain;
            }

            // A drain that would empty the Hp is not applied; the shadow dissipates instead and
            // the loop stops, so combatants in later slots are not drained this round.
            if (c.Sheet.Hp <= drain)
            {
                ShadowDissipates();
                return true;
            }

            // The cast through int drops the fraction, so a drain of 2.7 deals 2.
            var damage = (short)(int)drain;
            // Being drained ends any performance before the damage lands.
            if (c.Performing)
            {
                c.StopPerforming(this);
            }

            c.Sheet.TakeDamage(damage, c);
            // Freed combatants still take the damage but get no floating number.
            if (!c.Freed)
            {
                Numbers.Add(c, damage, false);
            }
        }

        return false;
    }

    private void ShadowDissipates()
    {
        // With the item the battle goes to the merge state; without it the vanish state prints the
        // dissipation line, restarts the frame timer and clears every non-freed combatant's body
        // request.
        if (PartyHasShadowItem)
        {
            State = CombatState.ShadowMerge;
        }
        else
        {
            State = CombatState.ShadowVanish;
            Write(CombatText(DissipatesLine));
            _vanishFrame.Reset();
            foreach (var c in Combatants.Where(c => !c.Freed))
            {
                c.Body.Request = 0;
            }
        }
    }

    private void StepShadowVanish()
    {
        // ShadowRounds is reused here as a frame counter: it climbs by one per timer tick from
        // whatever value it holds until it reaches VanishFrames.
        if (!_vanishFrame.Tick())
        {
            return;
        }

        if (++ShadowRounds < VanishFrames)
        {
            return;
        }

        // The counter is zeroed as the fade-out starts, and the next step leaves the battle as
        // Vanished.
        ShadowRounds = 0;
        Fade.Out(FadeOutPerTick);
        State = CombatState.ShadowVanishLeave;
    }

    private void StepShadowVanishLeave()
    {
        EndAs(BattleOutcome.Vanished, CombatState.Leave);
    }

    private void CheckShadowMerge()
    {
        // No contact check while paused, while a shadow outcome is already under way, or once the
        // battle is over.
        if (State is CombatState.Pause or CombatState.ShadowMerge or CombatState.PauseRequested
                or CombatState.ShadowVanish or CombatState.ShadowVanishLeave
            || Over)
        {
            return;
        }

        if (Shadow is not { } shadow || Merger is not { } merger)
        {
            return;
        }

        // Contact is the sum of both scaled body radii plus MergeReach, compared with the 3D
        // distance between sphere centres; exactly touching still counts.
        var reach = shadow.Body.ScaledRadius + merger.Body.ScaledRadius + ShadowRules.MergeReach;
        if (reach < Vector3.Distance(shadow.Body.Sphere.Position, merger.Body.Sphere.Position))
        {
            return;
        }

        ShadowDissipates();
    }

    private void StepShadowMerge()
    {
        // The merge is applied only when both the shadow and a leader in party slot 0 exist, but
        // the battle ends as Merged either way.
        if (Shadow is { } shadow && Game.Party.Slots[0] is { } leader)
        {
            MergeShadow(leader, shadow.Sheet);
        }

        EndAs(BattleOutcome.Merged, CombatState.Leave);
    }

    /// <summary>The party member takes over the shadow's boost, skills and spells.</summary>
    internal void MergeShadow(Character member, Character shadow)
    {
        var boost = ShadowRules.Boost;
        foreach (var gain in boost.Stats)
        {
            // The stat key is stored as the text of the Stat value's number and is parsed with the
            // invariant culture.
            member.Stats.Train((Stat)int.Parse(gain.Stat.Key, InvariantCulture), gain.Amount);
        }

        // The byte cast wraps if protection passes 255.
        member.Protection = (byte)(member.Protection + boost.Protection);
        foreach (var skill in SkillId.All)
        {
            // Shield skills are taken over when the shadow's modified rank is zero, all other
            // skills when it is nonzero; the gain is ShadowMargin of both capped ranks.
            var learns = skill.IsShield ? shadow.Skills.Modified(skill) == 0 : shadow.Skills.Modified(skill) != 0;
            if (learns)
            {
                member.Skills.Train(skill, ShadowMargin(CappedSkill(shadow, skill), CappedSkill(member, skill), boost));
            }
        }

        // A spell the member already knows is raised by the margin and held to SpellCap, which
        // also brings a level already above the cap down to it; an unknown spell is learned at the
        // shadow's level.
        foreach (var learned in shadow.Spells)
        {
            var own = member.FindSpell(learned.Spell.Id);
            if (own != null)
            {
                own.Level = Math.Min(own.Level + ShadowMargin(learned.Level, own.Level, boost), boost.SpellCap);
            }
            else
            {
                member.LearnSpell(learned.Spell, learned.Level);
            }
        }

        Game.Flags.TrySet(boost.Flag, true);
    }

    /// <summary>
    /// Grid cell where the thrown flask breaks; ThrowFlask sets it and FlaskExplosion uses it as
    /// the landing centre.
    /// </summary>
    public (int X, int Z) BlastCell { get; internal set; }

    /// <summary>
    /// Readout lines joined by newlines; null while no readout is shown, which DismissAura relies
    /// on.
    /// </summary>
    public string? Aura { get; private set; }

    /// <summary>Drinks the held potion and reports what it did.</summary>
    private void DrinkPotion(Combatant drinker, Item item)
    {
        // The effects are read before drinking, so the report still works once the potion has been
        // used.
        var effects = item.Gear?.Effects ?? [];
        var before = drinker.Sheet.Hp;
        var deed = Potions.Drink(Game.Party, drinker.Sheet, item, Game.Random.Combat, drinker, this);
        // The held action is reverted whatever the drink result.
        drinker.RevertAction(Game.Party.Inventory, _rules);
        // Any result other than Drunk ends here with the drinker named in a fixed line.
        if (deed != DrinkResult.Drunk)
        {
            SayBoth(60, drinker.Sheet.Name);
            return;
        }

        var potion = Game.Rules.Magic.Potion(item.Id);
        // Healing potions report the Hp actually gained: 10 before and 14 after reports a gain of
        // 4; no gain shows the failure line and attaches no visual.
        if (effects.Any(e => e is HealEffect))
        {
            var gained = drinker.Sheet.Hp - before;
            if (gained <= 0)
            {
                SayBoth(PotionFailsLine, drinker.Sheet.Name);
            }
            else
            {
                if (potion is not null)
                {
                    AttachPotionVisual(drinker, potion);
                }

                var text = Gains(drinker, gained);
                Write(text);
                Lines.Queue(text);
            }
        }
        else
        {
            if (potion is not null)
            {
                AttachPotionVisual(drinker, potion);
            }

            // Other potions report full stamina when a stamina effect restores to base, and the
            // general applied line otherwise.
            SayBoth(effects.Any(e => e is StaminaEffect { ToBase: true }) ? FullStaminaLine : PotionAppliedLine,
                drinker.Sheet.Name);
        }
    }

    /// <summary>
    /// An amount of 1 uses the singular line; any other value is put in place of %d.
    /// </summary>
    private string Gains(Combatant t, int amount) => amount == 1
        ? Line(GainsOneLine, t)
        : Line(GainsLine, t).Replace("%d", amount.ToString(InvariantCulture), System.StringComparison.Ordinal);

    /// <summary>
    /// Only one performance runs at a time: a nonzero TroubadourBonus means someone is already
    /// performing, and that performer from the first four slots is named, or the failure line is
    /// shown if none is found.
    /// </summary>
    internal void StartTroubadour(Combatant performer)
    {
        var sheet = performer.Sheet;
        if (TroubadourBonus != 0)
        {
            var musician = Enumerable.Range(0, Math.Min(4, 14)).Select(i => _slots[i])
                .FirstOrDefault(p => p != null && p.Performing);
            SayBoth(musician == null ? FailsToPerformLine : PerformingLine, (musician ?? performer).Sheet.Name);
            State = CombatState.Turn;
            return;
        }

        // A performer with no stamina left cannot start, and the turn goes on without animation.
        if (sheet.Stats.Modified(Stat.Stamina) == 0)
        {
            SayBoth(TooWeakLine, sheet.Name);
            State = CombatState.Turn;
            return;
        }

        var rng = Game.Random.Combat;
        var rank = sheet.Skills.Modified(Skill.Troubadour);
        // Example: rank 2 and intelligence 15 give (10 + 15) * 2 = 50, so a d100 roll above 50
        // fails.
        var ability = (short)((rank * 5 + sheet.Stats.Modified(Stat.Intelligence)) * 2);
        var roll = (short)rng.RollD(1, 100);
        // Practice points shrink with rank: rank 0 gives 64, rank 3 gives 25, rank 6 and above 8;
        // a failed attempt earns half.
        var gain = rank >= 6 ? 8 : (byte)((8 - rank) * (8 - rank));
        if (ability < roll)
        {
            SayBoth(FailsToPerformLine, sheet.Name);
            GainPerformance(performer, gain >> 1);
        }
        else
        {
            // Performing clears both healing flags, so a performer cannot also heal.
            performer.Flags = (performer.Flags | CombatantFlags.Performing) & ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
            var margin = Party.SkillCheckStep((short)(ability - roll));
            // The bonus is at least 1, which keeps it nonzero and marks a performance in progress;
            // a margin of 0 or 1 gives 1.
            TroubadourBonus = margin < 2 ? 1 : margin;
            performer.HoldNotes(true);
            sheet.DrainStamina(3);
            SayBoth(PerformsLine, sheet.Name);
            GainPerformance(performer, gain);
        }

        Animate(performer, 5);
        State = CombatState.Perform;
        _rest = RestTicks; // two seconds to sit over the message
    }

    private void GainPerformance(Combatant c, int points)
    {
        // The training chance is points / 10 percent: 64 points give 6, so a d100 roll of 1 to 6
        // trains one rank, and fewer than ten points never train.
        if (Game.Random.Combat.RollD(1, 100) <= (byte)points / 10)
        {
            c.Sheet.Skills.Train(Skill.Troubadour, 1);
        }
    }

    /// <summary>Laying on hands when the healer has that flag, herbs otherwise; reports the result.</summary>
    internal int ResolveHealer(Combatant a, Combatant t)
    {
        // The gain is measured as the Hp difference, not taken from the heal result; on success it
        // is kept in the target's Healed field.
        var before = t.Sheet.Hp;
        var heal = a.Flags.HasFlag(CombatantFlags.LayOnHands)
            ? Crafting.LayOnHands(a.Sheet, t.Sheet, HealingBarred)
            : Crafting.HerbHeal(Game.Party, a.Sheet, t.Sheet, Game.Random.Combat, HealingBarred);
        var gained = t.Sheet.Hp - before;
        if (heal.Outcome == HealOutcome.Healed && gained > 0)
        {
            Animate(a, 5);
            SayBoth(HealsLine, a.Sheet.Name, t.Sheet.Name);
            Lines.Queue(Gains(t, gained));
            t.Healed = (byte)gained;
        }
        else if (heal.Outcome == HealOutcome.Barred)
        {
            Write(CommonText(HealingBarredLine));
            Lines.Queue(Lines.Shown);
        }
        else
        {
            SayBoth(HealingFailsLine, a.Sheet.Name);
        }

        // The target's pending damage is cleared whatever the outcome, and the action reports no
        // damage.
        t.Damage = 0;
        return 0;
    }

    internal void HoldFlaskFromMenu(Item potion)
    {
        // Acts only while paused with a current combatant that is not Controlled; the turn ends
        // once the pause is left.
        if (State != CombatState.Pause || Current is not { Controlled: false } actor)
        {
            return;
        }

        actor.HoldPotion(potion, this);
        NextState = CombatState.EndTurn;
    }

    internal void WeaponChangedFromMenu(bool endsTurn)
    {
        if (State != CombatState.Pause || Current is not { Controlled: false } actor)
        {
            return;
        }

        // A weapon change ends any performance, drops both healing flags and the held potion,
        // resets moves to 1 and clears a spell drawn from the weapon.
        if (actor.Performing)
        {
            actor.StopPerforming(this);
        }

        actor.Flags &= ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
        actor.SetDefaultAction(_rules);
        actor.Potion = null;
        actor.Moves = 1;
        if (actor.Spell.Source == SpellSourceKind.Weapon)
        {
            actor.Spell = SpellChoice.None;
        }

        if (endsTurn)
        {
            NextState = CombatState.EndTurn;
        }
    }

    // ---------------------------------------------------------------- //
    // Flasks: the throw is rolled against the thrower's chance, the
    // blast breaks over the target, and the flask leaves the bag.
    // ---------------------------------------------------------------- //

    /// <summary>Throws the held flask; a potion that is no flask is drunk instead.</summary>
    private int ThrowFlask(Combatant a, Combatant t)
    {
        // Nothing happens without a held potion.
        if (a.Potion is not { } potion)
        {
            return 0;
        }

        if (!Potions.IsFlask(potion))
        {
            DrinkPotion(a, potion);
            return 0;
        }

        var rng = Game.Random.Combat;
        // The distance is truncated to whole cells before it affects the chance.
        var distance = (byte)Vector2.Distance(a.Cell, t.Cell);
        var ability = ThrowChance(a, t, distance);
        var roll = Casting.AdjustRoll(rng.RollD(1, 100), ability,
            a.Sheet.Skills.Modified(Skill.Warrior), rng);
        var skill = a.Sheet.Skills.Modified(WeaponClass.Thrown);
        // Practice points shrink with thrown-weapon rank: rank 0 gives 64, rank 3 gives 25, rank 6
        // and above 5; a miss earns half.
        byte gap = skill >= 6 ? (byte)5 : (byte)((8 - skill) * (8 - skill));
        // A roll equal to the chance misses, and a miss still uses up the flask and plays the
        // throw.
        if (ability <= roll)
        {
            GainExperience(a, gap >> 1, WeaponClass.Thrown);
            Animate(a, ThrowRequest);
            ConsumeFlask(a, potion);
            Write(Line2(AttacksLine, a, t));
            Lines.Queue(Line(ThrowMissesLine, a));
            return 0;
        }

        // On a hit the blast damage is rolled now, the target's cell becomes BlastCell, and the
        // damage waits in the thrower's Damage for the explosion.
        var damage = FlaskDamage(potion.Id);
        Write(Line2(AttacksLine, a, t));
        Lines.Queue(Line2(AttacksLine, a, t));
        BlastCell = (ArenaGrid.CellOf(t.Cell.X), ArenaGrid.CellOf(t.Cell.Y));
        a.Damage = (byte)damage;
        GainExperience(a, gap, WeaponClass.Thrown);
        Animate(a, ThrowRequest);
        ConsumeFlask(a, potion);
        return 0; // the blast is AfterAttack's, once the flask has flown that far
    }

    /// <summary>The to-hit chance of a flask throw, never below five.</summary>
    public int ThrowChance(Combatant a, Combatant t, int distance)
    {
        // Example: intelligence 10, dexterity 12 and level 5 give 27; thrown rank 2, warrior rank
        // 1 and 40 raise it to 81; a defender with shield defence 20, dexterity 10 and level 5
        // subtracts 25, leaving 56.
        var attacker = a.Sheet;
        var defender = t.Sheet;
        int ability = (short)(attacker.Stats.Modified(Stat.Intelligence)
                              + attacker.Stats.Modified(Stat.Dexterity)
                              + attacker.Stats.Base(Stat.Level));
        ability = (short)(ability + attacker.Skills.Modified(WeaponClass.Thrown) * 6
                          + attacker.Skills.Modified(Skill.Warrior) * 2 + 40);
        // The shift binds before the mask, so half the shield defence is taken and then held to
        // its low byte.
        ability = (short)(ability - ((ShieldDefence(defender) >> 1 & 0xFF) + defender.Stats.Modified(Stat.Dexterity)
                                     + defender.Stats.Base(Stat.Level)));
        // Beyond six cells each extra cell costs a point: eight cells cost 3, and fog charges the
        // same penalty again below.
        if (distance > 6)
        {
            ability = (short)(ability - (distance - 5));
        }

        // Striking from behind adds 20 and an exhausted defender adds 10; each short cast keeps
        // every step in 16 bits.
        ability = (short)(ability + 20 * (IsBehind(a, t) ? 1 : 0));
        if (defender.Stats.Modified(Stat.Stamina) == 0)
        {
            ability = (short)(ability + 10);
        }

        if (t.Moves != 0)
        {
            ability = (short)(ability - 20); // the target steps before the strike lands
        }

        if (a.Flags.HasFlag(CombatantFlags.Moved))
        {
            ability = (short)(ability - 25);
        }

        if (PartOfDay == PartOfDay.Night)
        {
            ability = (short)(ability - 30);
        }

        // Weather class 1 costs 10 and class 2 costs 20.
        bool fog = WeatherClass is 1 or 2;
        if (fog)
        {
            ability = (short)(ability - (WeatherClass == 2 ? 20 : 10));
            if (distance > 6)
            {
                ability = (short)(ability - (short)(distance - 5));
            }
        }

        // The aspect scale and then the troubadour bonus are applied to the summed chance before
        // the floor.
        ability = AspectScale(attacker, ability);
        ability = Casting.TroubadourScale((short)ability, TroubadourBonus, a.Hostile);
        return Math.Max(LeastChance, (int)(short)ability);
    }

    /// <summary>Rolls the blast dice of every flask in order and keeps the roll of the one thrown.</summary>
    private int FlaskDamage(RecordId potion)
    {
        // Each flask with a blast effect draws its dice in rule order, so the generator moves the
        // same way whichever flask is thrown; a flask without a blast effect gives 0.
        var rng = Game.Random.Combat;
        int damage = 0;
        foreach (var item in Game.Rules.Magic.Potions.Where(Potions.IsFlask))
        {
            if (item.Effects?.OfType<BlastEffect>().FirstOrDefault() is not { } blast)
            {
                continue;
            }

            int rolled = EffectLanding.Roll(blast.Dice, rng);
            if (item.Id == potion)
            {
                damage = rolled;
            }
        }

        return damage;
    }

    /// <summary>One flask leaves the party's bag; a controlled combatant's flask is not taken.</summary>
    private void ConsumeFlask(Combatant a, Item potion)
    {
        if (a.Controlled)
        {
            return;
        }

        Game.Party.Inventory.Take(potion.Id, 1);
    }

    /// <summary>Lands the held flask's effects around the blast cell and returns what the target took.</summary>
    internal int FlaskExplosion(Combatant a, Combatant t, int damage)
    {
        // Returns 0 without a held potion or a matching potion record.
        if (a.Potion is not { } item || Game.Rules.Magic.Potion(item.Id) is not { } potion)
        {
            return 0;
        }

        // The landing is centred on BlastCell and carries the damage rolled at the throw.
        var landing = new Landing(potion.Id, MagicSchool.None, 0, 0xFF,
            new EffectTarget(a.Sheet, a, this), new EffectTarget(t.Sheet, t, this), Game.Random.Combat)
        {
            RecordMargin = 0,
            Centre = BlastCell,
            Blast = damage,
        };
        // Marking the target makes Burst hold back its numbers and death check; _blastTaken is
        // cleared so only this landing counts, and the mark is removed once the effects have
        // landed.
        _blastTarget = t;
        _blastTaken = null;
        var landed = EffectLanding.Land(potion.Effects ?? [], potion.Duration, landing);
        _blastTarget = null;
        // Extra dice from the landing are rolled as d6s, their count taken from the low byte, and
        // added to the target's pending damage.
        if (landed.Dice is { } drew)
        {
            t.Damage += Game.Random.Combat.RollD(drew & 0xFF, 0x06); // the blow lands last
        }

        // If no burst reached the target, nothing is logged and 0 is returned.
        if (_blastTaken is not { } taken)
        {
            return 0;
        }

        // The log gets the burst share plus the pending damage, which includes the thrower's
        // stored amount and any extra dice.
        LogHpLoss(t, taken + t.Damage);
        CheckDeath(t, t.Damage);
        return taken;
    }

    /// <summary>Flask detonation: central damage or stamina drain falling off with the squared distance,
    /// or a corrosion that lowers protection.</summary>
    void IMagicHost.Burst(Combatant t, RecordId source, int damage, bool stamina, Dice? corrode, (int X, int Y)? centre)
    {
        var item = Game.Rules.Magic.Potion(source);
        int cx, cz;
        // Without an explicit centre the burst is centred on the target's own cell.
        if (centre is { } at)
        {
            cx = at.X;
            cz = at.Y;
        }
        else
        {
            cx = ArenaGrid.CellOf(t.Cell.X);
            cz = ArenaGrid.CellOf(t.Cell.Y);
        }

        // Corrosion is rolled once and shared by every combatant it reaches.
        var corrodeValue = corrode is { } wx ? (byte)(Game.Random.Combat.RollD(wx.Count, wx.Sides) + wx.Flat) : 0;
        for (var i = 0; i < InPlay; i++)
        {
            var b = _slots[i];
            if (b is null || b.Sheet.IsDead)
            {
                continue;
            }

            int bx = ArenaGrid.CellOf(b.Cell.X), bz = ArenaGrid.CellOf(b.Cell.Y);
            int dx = bx - cx, dz = bz - cz;
            // Distance is the squared cell offset: two cells across and one down give 5; the
            // centre cell and the four cells beside it count as 1.
            byte distance = (byte)(dx * dx + dz * dz);
            if (distance <= 1)
            {
                distance = 1;
            }

            // Corrosion reaches a squared distance up to its roll and lowers protection by roll /
            // distance, so a roll of 6 at distance 2 gives 3; those beyond its reach fall through
            // to the damage wash.
            if (corrode is not null && distance <= corrodeValue)
            {
                b.Sheet.AddEffect(source, [new ProtectionEffect(new Magnitude(0, -1f), null)],
                    corrodeValue / distance, MagicSchool.None, 0, CorrosionTicks, b,
                    this, null, false, true);
                if (item is not null)
                {
                    AttachPotionVisual(b, item);
                }
            }
            else
            {
                // The wash reaches while the squared distance is at most the damage: damage 12 at
                // distance 5 washes 2.
                if (distance > damage)
                {
                    continue;
                }

                int wash = damage / distance;
                // The target's loss is logged here only when it is not being held back for
                // FlaskExplosion.
                if (ReferenceEquals(b, t) && !ReferenceEquals(b, _blastTarget))
                {
                    LogHpLoss(t, wash);
                }

                if (stamina)
                {
                    if (!ReferenceEquals(b, t) && b.Sheet.Stats.Modified(Stat.Stamina) <= wash)
                    {
                        wash = (short)(b.Sheet.Stats.Modified(Stat.Stamina) - 1); // a foe is never worn to nothing
                    }

                    if (wash >= 1)
                    {
                        b.Sheet.DrainStamina(wash);
                        if (item is not null) AttachPotionVisual(b, item);
                    }
                }
                else
                {
                    if (!ReferenceEquals(b, t) && b.Sheet.Hp <= wash)
                    {
                        wash = (short)(b.Sheet.Hp - 1); // a foe is never broken by the wash
                    }

                    if (wash > 0)
                    {
                        b.Sheet.TakeDamage(wash, b);
                        if (item is not null) AttachPotionVisual(b, item);
                    }
                }

                // Every combatant the wash reaches records it as Damage, including a wash of zero.
                b.Damage = (byte)wash;
                if (ReferenceEquals(b, _blastTarget))
                {
                    _blastTaken = wash; // credited when the explosion closes
                    continue;
                }

                // Only the direct target gets a death check here; the others are limited by the
                // caps above.
                if (ReferenceEquals(b, t))
                {
                    CheckDeath(b, wash);
                }

                if (b.Freed)
                {
                    continue;
                }

                Animate(b, HitRequest);
                // Bystanders show their number at once and clear it; the target's Damage stays
                // pending.
                if (!ReferenceEquals(b, t))
                {
                    Numbers.Add(b, b.Damage, false);
                    b.Damage = 0;
                }
            }
        }
    }

    /// <summary>The aura readout of a combatant; the higher the level, the more lines it shows.</summary>
    private void ShowAura(Combatant target, int level)
    {
        // Lines build up by level: level 4 shows the name, leader or follower and maximum Hp;
        // missing text gives empty lines.
        var text = _rules.Text?.Aura;
        var lines = new List<string> { target.Sheet.Name };
        if (level >= 1)
        {
            lines.Add(target.Slot == LeaderSlot && !LeaderGone
                ? text?.Leader ?? "" : text?.Follower ?? "");
        }

        if (level >= 3)
        {
            lines.Add(Printf(text?.Hitpoints ?? "", target.Sheet.MaxHp));
        }

        if (level >= 5)
        {
            lines.Add(Printf(text?.Level ?? "", target.Sheet.Stats.Base(Stat.Level)));
        }

        if (level >= 7)
        {
            // At most the first two resistance entries are read, skipping Element.None; damage at
            // or below 0 reads as immune, below ResistantBelow (2 if unset) as resistant, and
            // otherwise as vulnerable.
            foreach (var resistance in target.Sheet.Record.Resistances.Take(2).Where(r => r.Element != Element.None))
            {
                var form = resistance.Damage <= 0 ? text?.Immune
                    : resistance.Damage < (text?.ResistantBelow ?? 2) ? text?.Resistant
                    : text?.Vulnerable;
                // Element names come from the text table, falling back to the enum name.
                var element = text?.Elements.GetValueOrDefault(resistance.Element) ?? resistance.Element.ToString();
                lines.Add((form ?? "").Replace("%s", element, System.StringComparison.Ordinal));
            }
        }

        if (level >= 9)
        {
            lines.Add(Printf(text?.Protection ?? "", Protection(target.Sheet, false)));
        }

        Aura = string.Join('\n', lines);
    }

    /// <summary>
    /// Both %lu and %d are replaced with the same value.
    /// </summary>
    private static string Printf(string form, int value) => form
        .Replace("%lu", value.ToString(InvariantCulture), System.StringComparison.Ordinal)
        .Replace("%d", value.ToString(InvariantCulture), System.StringComparison.Ordinal);

    /// <summary>Closes the aura readout; during an action or result it also ends the current turn.</summary>
    public bool DismissAura()
    {
        // Returns false when no readout was showing, so callers can tell whether anything was
        // dismissed.
        if (Aura is null)
        {
            return false;
        }

        Aura = null;
        if (Current is { } actor && State is CombatState.Action or CombatState.Result)
        {
            EndTurn(actor);
        }

        return true;
    }

    public CombatMenu? Menu { get; private set; }

    /// <summary>
    /// Created once on first use; later changes to the game's clock or rules do not rebuild it.
    /// </summary>
    public SpellFx Fx => _fx ??= new SpellFx(Game?.Clock, Game?.Rules.Magic.Record) { Cue = Cue };

    public int SpellTargetCount(Combatant c) => SpellTargetCount(c, c.CurrentSpell(this));

    public int SpellTargetCount(Combatant c, SpellSource? source)
    {
        if (source is null)
        {
            return 0;
        }

        // All counts every slot in play; ByLevel gives (level + 1) / 2, so level 4 gives 2 and
        // level 5 gives 3; every other kind gives 1.
        return source.Spell.TargetCount switch
        {
            TargetCount.All => InPlay,
            TargetCount.ByLevel => (byte)((Casting.Level(c.Sheet, source) + 1) >> 1),
            _ => 1,
        };
    }

    public bool CanCast(Combatant c, Combatant t)
    {
        var source = c.CurrentSpell(this);
        // Casts from the combatant's own cell toward its current aim centre.
        return source is not null && CanCast(c, source, t, c.Cell, AimCentre(c));
    }

    /// <summary>Whether the spell can reach the target: allowed target, range, a clear path or line of sight.</summary>
    public bool CanCast(Combatant c, SpellSource source, Combatant t, Vector2 from, Vector2 centre)
    {
        // An untargetable entity blocks the cast whether it is the caster or the target.
        var untargetable = _rules.Untargetable;
        if (untargetable != null && (untargetable.Contains(t.Entity) || untargetable.Contains(c.Entity)))
        {
            return false;
        }

        var spell = source.Spell;
        // A non-default requirement result means the target does not meet the spell's requirement.
        if (!Casting.CanTarget(c, spell, t) || Casting.Requirement(spell, t.Sheet) != default)
        {
            return false;
        }

        // Controlled combatants must also pass the AI's own casting check.
        if (c.Controlled && !AiCanCast(c, source, t))
        {
            return false;
        }

        var effects = spell.Effects ?? [];
        // Teleport and self spells can only be aimed at the caster.
        if (effects.Any(e => e is TeleportEffect) || spell.TargetCount == TargetCount.Self)
        {
            return ReferenceEquals(t, c);
        }

        var level = Casting.Level(c.Sheet, source);
        // Normal spells reach level times range from the caster: level 3 with range 4 reaches 12.
        // Placed spells measure from the rounded aim centre with a reach equal to the level.
        float reach = level * spell.Range;
        int fromX = ArenaGrid.CellOf(from.X);
        int fromZ = ArenaGrid.CellOf(from.Y);
        if (spell.Placed)
        {
            fromX = Rounding.HalfAwayToByte(centre.X);
            fromZ = Rounding.HalfAwayToByte(centre.Y);
            reach = level;
        }
        else
        {
            centre = from;
        }

        // Sense-aura spells skip the range test.
        if (!effects.Any(e => e is SenseAuraEffect) && !InSpellRange(t, reach, centre))
        {
            return false;
        }

        var to = ReferenceEquals(t, c) ? from : t.Cell;
        int toX = ArenaGrid.CellOf(to.X);
        int toZ = ArenaGrid.CellOf(to.Y);
        var footprint = spell.Placed ? 0 : c.Footprint;
        // A clear walk between the cells, or casting within one cell, passes; placed spells test
        // the path with no footprint.
        if (Grid.WalkClear(fromX, fromZ, toX, toZ, footprint) || (fromX == toX && fromZ == toZ))
        {
            return true;
        }

        // A freed target that fails the path test is not tried for line of sight.
        if (t.Freed)
        {
            return false;
        }

        // A sphere swept down from 50 above the cell finds the ground, and the eye sits 2 above
        // it; if nothing is hit, the eye is 10 above the arena origin.
        var top = Origin + new Vector3(fromX, 50f, fromZ);
        var bottom = top;
        bottom.Y = Origin.Y - 10f;
        Vector3 eye;
        if (SpherePhysics.Sweep(World, top, bottom, 0.5f, false, out var hit, out _, null))
        {
            eye = hit;
            eye.Y = hit.Y + 2f;
        }
        else
        {
            eye = top;
            eye.Y = Origin.Y + 10f;
        }

        return HasSight(eye, Head(t), t.Slot, t.Slot);
    }

    private bool InSpellRange(Combatant t, float reach, Vector2 centre)
    {
        // Freed targets are never in range.
        if (t.Freed)
        {
            return false;
        }

        var offset = t.Body.Sphere.Position - Origin;
        // Only the horizontal offset from the arena origin counts, and the target's scaled radius
        // is added to the reach.
        return Vector2.Distance(centre, new Vector2(offset.X, offset.Z)) <= reach + t.Body.ScaledRadius;
    }
}
