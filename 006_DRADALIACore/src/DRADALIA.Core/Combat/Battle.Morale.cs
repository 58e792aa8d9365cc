using System.Numerics;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// The field battle.
public sealed partial class Battle : IMagicHost
{
	/// Ages every active effect on every combatant still on the field by one round.
	public IReadOnlyList<(Combatant, EffectAgeing)> AgeEffects()
	{
		var aged = new List<(Combatant, EffectAgeing)>();
		foreach (var combatant in Combatants.Where(c => !c.Flags.HasFlag(CombatantFlags.Gone)))
			aged.Add((combatant, AgeEffects(combatant)));
		return aged;
	}

	/// Ages one combatant's effects; a death also lifts whatever held it immobilised.
	internal EffectAgeing AgeEffects(Combatant combatant)
	{
		// A death clears every effect on this combatant that carries an immobilise part. ToList
		// copies the matches first, because RemoveEffect changes the collection being searched.
		var ageing = combatant.Sheet.AgeRound(combatant, this, PartOfDay, Game.Random.Combat);
		if (ageing.Died)
		{
			foreach (var effect in combatant.Sheet.Effects.Where(e => e.Effects.Any(x => x is ImmobiliseEffect)).ToList())
				combatant.Sheet.RemoveEffect(effect, combatant, this);
		}
		return ageing;
	}

	// --- Casting ------------------------------------------------------------

	/// Casts a spell at one target: pays the cost, rolls the chance, applies the effect. casting.asm:752.
	CastOutcome CastAt(
		Combatant caster,
		SpellSource source,
		Combatant target,
		ref bool prepared,
		ref int castMargin
	)
	{
		var spell = source.Spell;
		var character = caster.Sheet;
		int level = Casting.Level(character, source);

		// A target type outside the enum refuses before anything is paid or checked.
		if (!Enum.IsDefined(spell.TargetType))
		{
			SayBoth(UnavailableLine); // text 88
			return new(target, CastResult.NotCast, CastRefusal.Unavailable, 0, 0, false);
		}
		// The requirement is checked first, so a requirement refusal wins over WrongTime.
		var refusal = Casting.Requirement(spell, target.Sheet);
		if (refusal == CastRefusal.None && !Casting.TimeAllows(spell, PartOfDay))
			refusal = CastRefusal.WrongTime;
		if (refusal != CastRefusal.None)
		{
			// Only a caster that is not Controlled shows the refusal text.
			if (!caster.Controlled)
				SayBoth(SpellRequirementLine, CommonText(CastMessagesLine + RequirementMessage(refusal)));
			return new(target, CastResult.NotCast, refusal, 0, 0, false);
		}

		// prepared is shared across the targets of one cast. Only the first target pays, rolls and
		// marks the caster Acted, and a failed preparation leaves it false.
		if (!prepared)
		{
			refusal = source.IsItem ? PrepareItem(caster, source, ref castMargin) : PrepareKnown(caster, source, level, ref castMargin);
			if (refusal != CastRefusal.None) return new(target, CastResult.NotCast, refusal, 0, 0, false);
			prepared = true;
			caster.Flags |= CombatantFlags.Acted;
		}

		// The cost has already been paid by this point, so a barred teleport still spends it.
		if ((spell.Effects?.Any(e => e is TeleportEffect) ?? false) && TeleportBarred)
		{
			SayBoth(FailsToCastLine, character.Name); // the cast fails outright (text 100)
			return new(target, CastResult.Resisted, CastRefusal.Barred, 0, 0, false);
		}
		// Only the low byte is the margin, so 0x103 gives 3. Resist receives both the full value
		// and the byte.
		var margin = castMargin & 0xff;
		if (Casting.Resistable(spell, caster, target))
		{
			var counter = Casting.Resist(caster, spell, target, castMargin, margin, Magic.Record.Resist, Game.Random.Combat);
			// A null step means the target resisted. Otherwise the step replaces the margin used
			// for the damage dice.
			if (counter is not int step)
			{
				Say(CastsLine, character.Name, spell.Name);
				SayQueued(ResistsLine, target.Sheet.Name);
				return new(target, CastResult.Resisted, CastRefusal.None, 0, margin, false);
			}
			margin = step;
		}
		int dice = Apply(caster, spell, level, margin, target);
		// A negative result means there is no damage roll at all.
		if (dice < 0) return new(target, CastResult.Effect, CastRefusal.None, 0, margin, false); // the effect showed its own message

		// Rolls (margin + dice) d6, with the count kept to a byte; margin 2 and dice 3 roll 5d6.
		int damage = Rng.RandomExtensions.RollD(Game.Random.Combat, (margin + dice) & 0xff, 6);
		var damageElements = spell.Effects?.OfType<DamageEffect>().SelectMany(d => d.Elements).ToList() ?? new();
		var multiplier = Casting.ResistanceMultiplier(spell, damageElements, target.Sheet);
		int killed = Casting.Damage(damage, multiplier);
		HitByWeakness(target, multiplier); // a weakness is known afterwards

		return new(target, CastResult.Damage, CastRefusal.None, killed, margin, false);
	}

	/// Prepares a spell from the spells list: the pouch's reagent, the stamina cost, the chance roll. casting.asm:830.
	CastRefusal PrepareKnown(Combatant caster, SpellSource source, int level, ref int castMargin)
	{
		var spell = source.Spell;
		var character = caster.Sheet;
		var random = Game.Random.Combat;
		// party and pet members only; a combatant from the enemy list never needs one.
		var reagent = Magic.ReagentItem(spell.Reagent);
		// The reagent is only asked of a caster that is neither from the enemy list nor
		// Controlled, and only when the spell names a reagent item.
		bool first = !caster.Flags.HasFlag(CombatantFlags.FromEnemyList) && !caster.Controlled && reagent is not null;
		// The reagent is taken before the stamina check. Only the missed-roll branch below returns
		// it.
		if (first && !Game.Party.Inventory.Take(reagent.Value, 1))
		{
			SayBoth(MissingComponentLine);
			return CastRefusal.NoReagent;
		}
		if (!character.Equipment.PayStamina(Casting.Cost(spell, level)))
		{
			SayBoth(NotEnoughStaminaLine);
			return CastRefusal.NoStamina;
		}

		int chance = Casting.Chance(character, level, Magic.Record.Chance, PartOfDay, ((IMagicHost)this).MoonPhase, TroubadourBonus, caster.Hostile);
		int dice = Casting.AdjustRoll(Rng.RandomExtensions.RollD(random, 1, 100), chance, character.Skills.Modified(Skill.Wizard), random);
		var known = source.Known;
		// The improvement weight falls with level: 0 gives 25, 1 gives 16, 2 gives 9, 3 gives 4,
		// and 4 and above give 3.
		int delta = known.Level >= 4 ? 3 : (byte)((5 - known.Level) * (5 - known.Level)); // casting.asm:865
		// The roll must be strictly below the chance.
		bool success = dice < chance;
		if (success)
		{
			// chance 60 against dice 45 passes a difference of 15 to SkillCheckStep.
			castMargin = Party.SkillCheckStep((short)(chance - dice));
		}
		else
		{
			if (first) Game.Party.Inventory.Add(reagent!.Value, 1, null); // a missed cast gives the component back
			SayBoth(FailsToCastLine, character.Name); // text 100
			// A miss halves the improvement weight, so 9 becomes 4.
			delta >>= 1;
			// -2 is the no-charges refusal
			castMargin = -1;
		}
		// Improvement is rolled whether the cast landed or not. The weighted product is truncated
		// to a byte, and the level never exceeds MaxLevel.
		if (Rng.RandomExtensions.RollD(random, 1, 100) <= (byte)(int)(delta * Magic.Record.Improvement))
			known.Level = Math.Min(known.Level + 1, Magic.Record.MaxLevel);
		return success ? CastRefusal.None : CastRefusal.Unavailable;
	}

	/// Prepares an item's charged use. casting.asm:573.
	CastRefusal PrepareItem(Combatant caster, SpellSource source, ref int castMargin)
	{
		var item = source.Item!;
		// A proc use skips the charge check and never spends a charge.
		if (!source.Proc)
		{
			// Null charges count as none.
			if ((item.Charges ?? 0) <= 0)
			{
				SayBoth(FailsToCastLine, caster.Sheet.Name); // a spent item misfires (text 100)
				castMargin = -2;
				return CastRefusal.NoCharges;
			}
			// an equipped wand or rod spends one of its charges.
			if ((item.Item.Kind is ItemKind.Wand)
				&& caster.Sheet.Equipment.Gear.Contains(item))
				item.Charges -= 1;
		}
		// an item's cast skips the chance roll.
		castMargin = Party.SkillCheckStep((short)Rng.RandomExtensions.RollD(Game.Random.Combat, 1, 100));
		// An item use never fails its chance.
		return CastRefusal.None;
	}

	/// Applies every effect a landed spell carries, whoever it is aimed at. casting.asm:broadcast.
	int Apply(Combatant caster, SpellRecord spell, int level, int margin, Combatant target)
	{
		// a friendly spell buffs the caster's side.
		bool sameSide = caster.Hostile == target.Hostile;
		// Allies effects apply only to the caster's own side and Opponents effects only to the
		// other side. Any other For value always applies.
		var effects = (spell.Effects ?? Array.Empty<Effect>())
			.Where(e => e.For switch
			{
				EffectFor.Allies => sameSide,
				EffectFor.Opponents => !sameSide,
				_ => true
			}).ToList();
		// casting.asm:preproneffect: a disabling effect fails once too many are busy with one.
		if (effects.Any(e => e is CharmEffect or ImmobiliseEffect) && TooManyDisabled(caster))
		{
			// This shows as a resist, but returning -1 makes CastAt report an Effect without a
			// damage roll.
			Say(CastsLine, caster.Sheet.Name, spell.Name);
			SayQueued(ResistsLine, target.Sheet.Name);
			return -1;
		}
		var landing = new Landing(spell.Id, spell.School, level, margin,
			new(caster.Sheet, caster, this), new(target.Sheet, target, this), Game.Random.Combat);
		var result = EffectLanding.Land(effects, spell.Duration, landing);

		if (result.Banished)
		{
			SayCasts(caster, spell, target); // every cast line shows first
			var text = Format(CombatText(BanishedLine), target.Sheet.Name);
			Lines.QueueThird(text); // text 232
		}
		else if (result is { Dispels: > 0, Dispelled: 0 })
		{
			// The spell shows its cast line, then text 228. casting.asm:dispelloop
			Say(CastsLine, caster.Sheet.Name, spell.Name);
			SayQueued(DispelFailsLine, spell.Name);
		}
		else
		{
			SayCasts(caster, spell, target);
		}
		// A zero or negative heal leaves the previous Healed value in place.
		if (result.Healed > 0) target.Healed = result.Healed;
		// A spell with no dice returns -1, so no damage is rolled.
		return result.Dice ?? -1;
	}

	/// casting.asm:preproneffect: more of the side are already disabled than the rules allow.
	bool TooManyDisabled(Combatant caster)
	{
		// Hostile casters are never limited, and the limit only holds while reserves remain.
		if (caster.Hostile || !((IMagicHost)this).ReservesLeft) return false;
		// Counts living occupants of the slots past the party, where any non-hostile one counts
		// and a hostile one counts only while immobilised. The count must exceed MostDisabled, not
		// just meet it.
		int disabled = Slots.Skip(PartySize).OfType<Combatant>().Count(c => !c.Sheet.IsDead && (!c.Hostile || c.IsImmobilised));
		return disabled > Magic.Record.MostDisabled;
	}

	/// The two cast lines a passive effect plays before its own second line. casting.asm:784
	void SayCasts(Combatant caster, SpellRecord spell, Combatant target)
	{
		Say(CastsLine, caster.Sheet.Name, spell.Name); // text 108: [x] casts spell [s]
		SayQueued(CastOnLine, spell.Name, target.Sheet.Name);
	}

	/// casting.asm:1053: which of the requirement refusals shows.
	static int RequirementMessage(CastRefusal refusal) => refusal switch
	{
		CastRefusal.NeedsTrueName => 7,
		CastRefusal.TooLarge => 8,
		CastRefusal.NeedsSolar => 9,
		CastRefusal.NeedsLunar => 10,
		CastRefusal.WrongTime => 3,
		_ => 1
	};

	/// Prints a line: "[x] [text]" (wholecharmore.asm:Print).
	void Say(int offset, params string[] values) => Write(Format(CombatText(offset), values));

	/// The enemy group's leader, while they are still standing. wholecharmore.asm:707
	Combatant? LeaderNow => LeaderSlot >= 0 ? _slots[LeaderSlot] : null;

	/// The group's fleeing willingness as of the last of them to move. wholecharmore.asm:707,761,538
	public int LeaderMorale { get; internal set; }

	/// Where they stood when the first of them started running. EnemyAi.asm:1007
	public Vector2 FleeOrigin { get; private set; }

	/// The record's aspect against the part of the day: day aspects are opposed at night. 110c2
	bool AspectOpposed(Aspect aspect)
	{
		// Solar is opposed only at night and Lunar at every other part of the day. Any other
		// aspect is never opposed.
		bool night = PartOfDay == PartOfDay.Night;
		return aspect switch
		{
			Aspect.Solar => night,
			Aspect.Lunar => !night,
			_ => false
		};
	}

	/// How this combatant will feel about being asked who won. wholecharmore.asm:Morale, 11024
	public int Morale(Combatant c, bool own)
	{
		var ai = c.Ai!;
		// Working out the morale clears the due check.
		ai.Flags &= ~AiFlags.CheckDue;
		// The stored morale is read as signed, so 0xFF is -1.
		int morale = (sbyte)ai.Morale;

		if (AspectOpposed(c.Sheet.Aspect)) morale--;
		if (ai.Flags.HasFlag(AiFlags.HitLately)) morale -= 2;
		if (c.Sheet.Stats.Modified(Stat.Stamina) == 0) morale--;
		var (_, side, standing) = ActiveCounts;
		// standing is the hostile count; with 5 enemies on the field the threshold is 2.
		if (standing < (EnemiesOnField >> 1)) morale--;
		if (c.Sheet.Effects.Any(e => e.Harmful)) morale--;
		// side is the non-hostile count, halved with integer division like standing.
		if (side < (PartySize >> 1)) morale += 2;
		if (!IsFriendlySpell(c) && ai.Target >= 0 && _slots[ai.Target] is { } mark
			&& mark.Sheet.Stats.Modified(Stat.Stamina) == 0)
			morale += 3;
		if (ai.Flags.HasFlag(AiFlags.Steady)) morale += 2;

		if (own)
		{
			// Only the own pass sees the leader's absence and bonus. The leader's own pass (own
			// false) instead records LeaderMorale.
			if (LeaderGone || LeaderNow is not { Active: true }) morale -= 4;
			morale += LeaderBonus();
		}
		// The value wraps as a signed byte before the clamp, so 130 becomes -126 and then 2.
		morale = Math.Clamp((int)(sbyte)morale, 2, 11);
		if (!own) LeaderMorale = morale;
		return morale;
	}

	/// The group leader's steadying effect on everyone else. wholecharmore.asm:fleecheck2
	int LeaderBonus()
	{
		int leader = LeaderMorale;
		// Leader morale 8 to 10 gives +1, 11 and above gives +2, and anything lower gives nothing.
		if (leader >= 8 && leader <= 10) return 1;
		return (byte)LeaderMorale >= 11 ? 2 : 0;
	}

	/// Whether a combatant's willingness is worth working out at all. wholecharmore.asm:fleecheck
	internal bool MayCheckMorale(Combatant c)
	{
		var ai = c.Ai!;
		// A due check or exhausted stamina always allows the check. Otherwise a combatant that is
		// not fleeing checks only once the hostile count is at half the field or less.
		if (ai.Flags.HasFlag(AiFlags.CheckDue) || c.Sheet.Stats.Modified(Stat.Stamina) <= 0) return true;
		var (_, _, standing) = ActiveCounts;
		return !ai.Flags.HasFlag(AiFlags.Fleeing) && standing <= (EnemiesOnField >> 1);
	}

	/// wholecharmore.asm:fleecheck: leader first, then the rest once the leader's own morale is known.
	internal void CheckFlee(Combatant c, bool asked)
	{
		var ai = c.Ai!;
		// Fearless morale never checks.
		if (!asked || (byte)ai.Morale >= EnemyAI.Fearless || !MayCheckMorale(c)) return;
		// The leader is worked out first so that LeaderBonus reads its current morale.
		if (!LeaderGone && LeaderNow is { Ai: not null } leader) Morale(leader, false);
		int morale = Morale(c, true);
		const int DiceFaces = 6;
		// Morale is clamped to 2..11 against 2d6. Morale 11 flees only on a 12 (1 in 36), while
		// morale 2 flees on anything above 2 (35 in 36). Passing the roll clears Fleeing.
		if (morale < Rng.RandomExtensions.RollD(Game.Random.Combat, 2, DiceFaces))
			StartFleeing(ai);
		else
			ai.Flags &= ~AiFlags.Fleeing;
	}

	/// wholecharmore.asm:fleerun: four steps, towards whichever nest is nearer. EnemyAI.asm:1079
	void StartFleeing(EnemyAI ai)
	{
		// An engaged combatant, or a map without flee points, never starts fleeing.
		if (ai.Combatant.Engaged || !HasFleePoints) return;
		ai.FlightLeft = 4;
		ai.Flags |= AiFlags.Fleeing;
	}

	/// EnemyAI.asm:1018: whichever of the eight flee points is nearer.
	(Vector2 Point, float Distance)? NearestFleePoint(Combatant c)
	{
		(Vector2, float)? best = null;
		// Using <= means the later of two equally near points wins. Points the arena lacks are
		// skipped.
		float bestDistance = 100000f;
		for (int i = 0; i < 8; i++)
		{
			if (Arena.Point(FleePoint(i)) is not { } point) continue;
			var at = new Vector2(point.Position.X, point.Position.Z);
			float distance = Vector2.Distance(at, c.Cell);
			if (distance <= bestDistance)
			{
				bestDistance = distance;
				best = (at, distance);
			}
		}
		return best;
	}

	/// wholecharmore.asm:fleewalk: heads for the nearest flee point, and leaves once it is there.
	bool BeginFleeWalk(EnemyAI ai, out int x, out int z)
	{
		var c = ai.Combatant;
		if (NearestFleePoint(c) is not { } nearest)
		{
			// EnemyAI.asm:1024: no reference point at all, so the enemy picks an ordinary goal.
			ai.Flags &= ~AiFlags.Fleeing;
			return ChooseGoal(ai, out x, out z);
		}
		var (point, distance) = nearest;
		Write(Line(FleesLine, c)); // wholecharmore.asm:fleewalk
		// The point's coordinates are cut to a byte.
		x = (byte)(int)point.X;
		z = (byte)(int)point.Y;
		// Returns false while still walking; arriving leaves the field and rests.
		if (distance >= FleePointNear) return false; // EnemyAI.asm:1029: not there yet, so it keeps walking
		Leave(c);
		EnterRest();
		return true;
	}

	/// EnemyAI.asm:1034: once close to the nearest flee point, the step steers at it directly.
	bool FleeStep(EnemyAI ai)
	{
		var c = ai.Combatant;
		// Freed combatants never steer. The nearness test here compares the distance with
		// FleePointNear squared.
		if (c.Freed || NearestFleePoint(c) is not { } nearest || nearest.Distance > FleePointNear * FleePointNear)
			return false;
		StartWalkTo(ai, c.Cell, nearest.Point, 1f);
		return true;
	}

	/// A combatant taking its leave: off the grid, out of the turn order, away from the thinking pool. fillbuffone.asm:leavecomb
	internal void Leave(Combatant c)
	{
		// Leave must run once per combatant, because the counts below are decremented each time.
		if (c.Gone) return;
		var (x, z) = Cell8(c);
		Grid.Vacate(x, z, c.Footprint);
		c.Flags |= CombatantFlags.Gone;
		var (all, side, standing) = ActiveCounts;
		// Every departure lowers the total. A hostile departure also lowers the hostile count, and
		// any other lowers the side count.
		ActiveCounts = c.Hostile ? (all - 1, side, standing - 1) : (all - 1, side - 1, standing);
		FreeBody(c, true);
	}

	/// The reserves' courage roll, with the group counted the way it stands now. fleecheck2
	internal bool ReserveFleesOnArrival(EntityRecord entity)
	{
		if (!HasFleePoints) return false;
		int morale = (sbyte)entity.Morale;
		var (_, _, standing) = ActiveCounts;
		// Morale above 11 never flees. Reserves only roll while the hostile count is at half the
		// field or less.
		if (morale > 11 || standing > (EnemiesOnField >> 1)) return false;
		int have = morale;
		// Any aspect other than Solar is treated as Lunar here, so it is opposed outside the
		// night.
		if (AspectOpposed(entity.Aspect == Aspect.Solar ? Aspect.Solar : Aspect.Lunar)) have--;
		if (LeaderGone || LeaderNow is not { Active: true }) have -= 4;
		have += LeaderBonus();
		have = Math.Clamp(have, 2, 11);
		return have < Rng.RandomExtensions.RollD(Game.Random.Combat, 2, 6);
	}

	/// True once the leader has left the field.
	public bool LeaderGone { get; private set; }

	/// Reserves step into the free slots. arena.asm:fillbuffone, 5C0D2
	internal void SpawnReserves()
	{
		// Nothing happens without enemy slots or a waiting reserve.
		if (InPlay <= PartySize || !ReserveWaits) return;
		_reinforcementsFled = false;
		for (int slot = PartySize; slot < InPlay && ReserveWaits; slot++)
		{
			var record = Enemies[NextReserve];
			var reused = _slots[slot];
			if (reused is { } previous)
			{
				// A slot whose occupant is still alive and present is kept.
				if (!previous.Sheet.IsDead && !previous.Gone) continue;
				// wholecharmore.asm:fillbuffone: a reserve might just not turn up now.
				if (Game.Plugins.TryGet<EntityRecord>(record) is { } entity && ReserveFleesOnArrival(entity))
				{
					// A reserve that flees is used up all the same.
					NextReserve++; // fillbuffone.asm:noloadenemy: this slot stays empty for another round
					Gui.MarkReserveFled(record);
					_reinforcementsFled = true;
					continue;
				}
				// Refilling the leader's slot marks the leader gone for good.
				if (!LeaderGone && slot == LeaderSlot) LeaderGone = true;
			}
			// The reserve is consumed before recruiting, so a record found in no plugin is skipped
			// rather than retried.
			NextReserve++;
			var character = Game.Recruit(record);
			if (character is null)
			{
				_problems.Add($"{record} is in no plugin."); // MapLoadToCombat's internalerror
				continue;
			}
			var inventory = ArmFromList(character, Game.Items);
			QuickenShadow(character);
			var look = character.Record.Body ?? NoBody;
			var (position, letter) = ChooseSpawn(Footprint(look), slot - PartySize, look);
			var newcomer = Make(slot, character, hostile: true, party: false, position, letter, nudge: true);
			GiveAi(newcomer, inventory);
			// BeginTurn clears this after printing the join line once.
			newcomer.Flags |= CombatantFlags.Newcomer; // MapLoadToCombat.asm: Ch2Flags set in combat on creation
			newcomer.UpdateRadius(this);
			newcomer.PlaceField(this);
			Gui.Assign(record, slot, enemy: true);
		}
	}

	/// arena.asm:5CFC6: this letter's spot, else the first free spawn point, set by set.
	(Vector2 Position, int Letter) ChooseSpawn(int footprint, int letter, EntityBody look)
	{
		var (avoidTriggers, point, pointLetter) = Spawn(false, true, letter, 0, Game.Random.Combat);
		if (point is null)
			_problems.Add($"{Arena.Map.Id} has no spawn {avoidTriggers}, where the original stops (FindReferencePointName).");
		var position = CellOf(point);
		float radius = look.Radius * look.Scale;

		// A spot must be free on the grid and also clear of every body's sphere.
		if (!Grid.IsOccupied((int)position.X, (int)position.Y, footprint)
			&& SpotIsClear(position, radius))
			return (position, pointLetter);

		// Unless CollisionByte is 2, the points without avoidance are tried first in each set.
		// That gives at most 40 candidates, and the original letter is kept even for a fallback.
		bool prefix = CollisionByte != 2;
		for (int set = 0; set < 5; set++)
			foreach (bool avoid in new[] { !prefix, prefix })
				for (int one = 0; one < 4; one++)
					if (Arena.Point(SpawnPoint(avoid, set, one)) is { } fallback)
					{
						var cell = new Vector2(fallback.Position.X, fallback.Position.Z);
						if (!Grid.IsOccupied(ArenaGrid.CellOf(cell.X), ArenaGrid.CellOf(cell.Y), footprint)
							&& SpotIsClear(cell, radius))
							return (CellOf(fallback), pointLetter);
					}
		return (position, pointLetter); // still overlapping something, which ought to be impossible
	}


	// --- Rewards ------------------------------------------------------------

	/// The gold left in the field; doubled once tallied. wholecharmore.asm:2847
	public int GoldPool { get; private set; }

	/// The experience the fallen enemies were worth.
	public int ExperiencePool { get; private set; }

	/// The items the fallen enemies left behind.
	public ItemPile Loot { get; private set; }

	public IReadOnlyList<Character> Levelled => _levelled;

	/// Adds each enemy's experience and the loot for its category, then the battle's own bonus loot,
	/// and hands the experience to every living party member.
	internal void TallyRewards()
	{
		Loot = new(Game.Party.Inventory.Catalog);
		GoldPool = ExperiencePool = 0;
		// Every record among the first MaxEnemies entries adds experience and loot.
		foreach (var record in Enemies.Take(MaxEnemies))
		{
			if (Game.Plugins.TryGet<EntityRecord>(record) is not { } entity) continue;
			ExperiencePool += entity.Experience;
			// Loot category 0 means no loot.
			if (entity.LootCategory != 0 && Game.Plugins.TryGet<LootRecord>(ChestOf(entity.LootCategory)) is { } chest)
				AddChestLoot(chest, entity);
		}
		if (Setup.BonusLoot is { } bonus)
		{
			// A bonus of type "loot" that resolves to a record is rolled as a chest. Anything else
			// is added as one item.
			if (bonus.Type == "loot" && Game.Plugins.TryGet<LootRecord>(bonus) is { } pile) AddChestLoot(pile, null);
			else Add(bonus, 1);
		}
		_levelled.Clear();
		foreach (var character in Game.Party.Slots)
		{
			if (character is null || character.IsDead) continue;
			int before = character.Stats.Base(Stat.Level);
			// Each living member receives the whole pool; it is not split.
			character.AddExp(ExperiencePool);
			if (character.Stats.Base(Stat.Level) > before) _levelled.Add(character);
		}
		// Doubled only after all loot is added, so 30 becomes 60.
		GoldPool <<= 1;
	}

	/// The loot record for an enemy's loot category.
	public static RecordId ChestOf(int lootCategory) => RecordId.Hex("loot", 2047 + lootCategory);

}
