using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Movement;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat
{
    public sealed partial class Battle : IMagicHost
    {
        /// <summary>Works out who the current combatant can reach and opens the attack prompt,
        /// or the thrown aim prompt when a drawn weapon is held; stays put when nobody is
        /// within reach.</summary>
        public bool Attack()
        {
            // The prompt only opens on an uncontrolled combatant's turn, with no fade running, the
            // stick centred and the camera not orbiting.
            if (State != CombatState.Turn || Fade.Fading || Current is not { } actor || actor.Controlled || !_stickCentred || _orbiting)
            {
                return false;
            }

            TargetsA.Rebuild(this, actor);
            if (TargetsA.Candidates == 0)
            {
                return false;
            }

            TargetsA.BeginAttack(this, actor);
            if (actor.Drawn && !actor.Healing)
            {
                State = CombatState.TargetThrown;
                // The aim starts on the cursor's cell and keeps its last point when that slot is
                // empty.
                ThrownAim = _slots[TargetsA.Cursor]?.Cell ?? ThrownAim;
                return true;
            }
            State = CombatState.TargetAttack;
            CameraOwner = _slots[TargetsA.Cursor];
            return true;
        }

        /// <summary>Steps the prompt's cursor over <see cref="TargetsB"/> (spell) or
        /// <see cref="TargetsA"/> (attack), never selecting anything.</summary>
        public bool StepTarget(int by)
        {
            if (State == CombatState.TargetSpell && Current is { } caster)
            {
                if (!TargetsB.StepSpellOne(this, caster, by))
                {
                    return false;
                }
                if (_slots[TargetsB.Cursor] is { } spellTarget)
                {
                    CameraOwner = spellTarget;
                    // A single target turns the caster toward whoever the cursor picked.
                    Vector2 offset = spellTarget.Cell - caster.Cell;
                    // Only a single target prompt turns the caster. A zero offset is skipped
                    // because it cannot be normalised.
                    if (TargetsB.Most < 2 && !ReferenceEquals(spellTarget, caster) && offset.LengthSquared() > 0f)
                    {
                        _aimTurn = Vector2.Normalize(offset);
                    }
                }
                return true;
            }

            if (State is not (CombatState.TargetAttack or CombatState.TargetThrown) || Current is not { } actor)
            {
                return false;
            }

            if (TargetsA.Candidates == 0)
            {
                return false;
            }

            TargetsA.MoveCursor(by);
            if (_slots[TargetsA.Cursor] is not { } target)
            {
                return true;
            }
            if (State == CombatState.TargetAttack)
            {
                CameraOwner = target;
            }
            else
            {
                ThrownAim = target.Cell;
            }
            // A single target attack turns the actor toward whoever the cursor picked.
            if (TargetsA.Most < 2 && !ReferenceEquals(target, actor))
            {
                Vector2 offset = target.Cell - actor.Cell;
                if (offset.LengthSquared() > 0f)
                {
                    _aimTurn = Vector2.Normalize(offset);
                }
            }
            return true;
        }

        /// <summary>Confirms the open prompt: a spell or troubadour prompt hands over to its own
        /// handler, an attack prompt takes the last selected slot as the target and faces it.</summary>
        public bool Confirm()
        {
            if (Current is { Controlled: false } hinted)
            {
                if (State is CombatState.PlaceArea or CombatState.TargetSpell)
                {
                    return ConfirmSpell(hinted);
                }
                if (State == CombatState.TroubadourPrompt)
                {
                    StartTroubadour(hinted);
                    return true;
                }
            }
            if (State is not (CombatState.TargetAttack or CombatState.TargetThrown)
                || Current is not { } aimed || TargetsA.Selected == 0)
            {
                return false;
            }
            // Only the last selected slot becomes the target. Other selections stay in TargetsA,
            // and RemoveFallen walks through them one at a time. Only the candidates are dropped
            // here.
            Target = TargetsA.SelectedSlots.Last();
            TargetsB.Clear();
            TargetsA.ClearCandidates();
            CameraOwner = aimed;
            _aimTurn = null;
            // Facing the action's own target before playing anything out
            if (_slots[Target] is { } first && !ReferenceEquals(first, aimed))
            {
                FaceCombatant(aimed, first);
            }
            else
            {
                State = CombatState.Facing;
            }
            return true;
        }

        /// <summary>Steps back from any targeting prompt to the turn; leaving an attack prompt
        /// also reverts the chosen action.</summary>
        public bool Cancel()
        {
            bool cancellable = State is CombatState.TargetAttack or CombatState.PlaceArea or CombatState.TargetSpell
                or CombatState.TargetThrown or CombatState.TroubadourPrompt;
            if (!cancellable || Current is not { } actor)
            {
                return false;
            }
            // This is read before ReturnToTurn, which sets State back to Turn.
            bool returnedFromAttack = State == CombatState.TargetAttack;
            ReturnToTurn(actor);
            if (returnedFromAttack)
            {
                // Only an attack prompt reverts the chosen action. Spell, thrown and troubadour
                // prompts leave it as it was.
                actor.RevertAction(Game?.Party.Inventory, _rules);
            }
            return true;
        }

        void ReturnToTurn(Combatant actor)
        {
            State = CombatState.Turn;
            // Leaving a prompt clears both healing modes, so a heal has to be chosen again.
            actor.Flags &= ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
            FocusOn(actor);
            RebuildTargets(actor);
            CameraOwner = actor;
            _aimTurn = null;
        }

        /// <summary>Moves the thrown aim point along the stick relative to the camera, keeps it
        /// inside the arena and within the actor's reach, and selects the nearest candidate
        /// close to it.</summary>
        void MoveAimCursor(PlayerInput input)
        {
            if (Current is not { } mover || input.Stick == Vector2.Zero)
            {
                return;
            }
            Vector2 view = Camera.LookXZ;
            Vector2 world = Facing.Rotate(new Vector2(-input.Stick.X, input.Stick.Y), view.X, view.Y);
            world = SafeNormalize.Of(world);
            // Each tick moves the aim 0.2 along the stick, turned into world space from the
            // camera's view.
            Vector2 aimed = ThrownAim + world * 0.2f;
            aimed = Vector2.Clamp(aimed, Vector2.Zero, new Vector2(Grid.Width, Grid.Depth));
            // With no flask and no weapon, reach is 0 and the aim is pinned to the actor's cell.
            float reach = mover.HoldsFlask ? FlaskReach : WeaponOf(mover)?.Range ?? 0;
            Vector2 offset = aimed - mover.Cell;
            // The squared length test keeps Normalize away from a zero offset.
            if (offset.Length() > reach && offset.LengthSquared() > 0f)
            {
                aimed = mover.Cell + Vector2.Normalize(offset) * reach;
            }
            ThrownAim = aimed;

            Combatant? nearest = null;
            // Only candidates within 1 of the aim qualify. With <=, a later candidate at an equal
            // distance wins.
            float best = 1f;
            foreach (Combatant candidate in Combatants)
            {
                if (!TargetsA.IsCandidate(candidate.Slot))
                {
                    continue;
                }
                float distance = Vector2.Distance(candidate.Cell, aimed);
                if (distance <= best)
                {
                    best = distance;
                    nearest = candidate;
                }
            }
            // The selected slots are copied first because Deselect changes them. The prompt ends
            // with at most one selection, or none when no candidate is close enough.
            foreach (int slot in TargetsA.SelectedSlots.ToList())
            {
                TargetsA.Deselect(slot);
            }
            if (nearest != null)
            {
                TargetsA.Select(nearest.Slot);
            }
        }

        /// <summary>Once the actor faces its target, carries out the chosen attack or spell,
        /// hands an AI turn on, or ends the turn when nothing is left to do.</summary>
        void StepFacing()
        {
            // The spell test is taken before the null check, so a freed actor still gets to
            // resolve a pending spell.
            bool spell = TargetsA.Selected == 0 && TargetsB.Selected > 0 && Current is { CastMargin: >= 0 };
            Combatant? actor = Current;
            if (actor == null || (actor.Freed && !spell))
            {
                if (Current is { } retired)
                {
                    EndTurn(retired);
                }
                return;
            }

            // While the actor is still turning, this tick is spent and the action starts on the
            // next one.
            if (_turning)
            {
                _turning = false;
                return;
            }
            actor.Body.Heading = actor.Facing;
            // The state moves on before the AI branch, so an AI turn leaves Facing even when it
            // only advances.
            State = NextState;
            if (NextState == CombatState.AI && actor.Ai is { } ai)
            {
                FleeAdvance(ai);
                return;
            }

            // An attack needs its target selected in TargetsA. A spell needs TargetsA empty and
            // the target selected in TargetsB, and the caster needs a non-negative margin unless
            // it is controlled.
            if (Target >= 0 && TargetsA.IsSelected(Target) && _slots[Target] is { } attackTarget)
            {
                ExecuteAction(actor, attackTarget);
            }
            else if (Target >= 0 && TargetsA.Selected == 0 && TargetsB.IsSelected(Target)
                && _slots[Target] is { } spellTarget && (actor.CastMargin >= 0 || actor.Controlled))
            {
                ExecuteAction(actor, spellTarget, spell: true);
            }
            else
            {
                EndTurn(actor);
            }
        }

        /// <summary>Resolves the action against <paramref name="target"/>, queues the death check
        /// and starts the camera glide and the action state.</summary>
        /// <param name="spell">Whether the current spell is cast rather than an attack or heal.</param>
        internal void ExecuteAction(Combatant actor, Combatant target, bool spell = false)
        {
            if (actor.Performing)
            {
                actor.StopPerforming(this);
            }
            actor.LastTarget = target.Slot;
            _cast = null;
            int taken;
            if (spell)
            {
                TargetsA.ClearSelection();
                taken = CastCurrentSpell(actor, target);
            }
            else
            {
                TargetsB.Clear();
                taken = actor.Healing ? ResolveHealer(actor, target) : ResolveAction(actor, target);
            }
            // KeelOver may adjust the figure, and both the death check and the stored damage use
            // the adjusted value.
            taken = KeelOver(target, taken);
            CheckDeath(target, taken);
            // One move spent, see Combatant.Moves
            actor.Moves = 1;
            // A thrown flask settles its own damage.
            if (spell || actor.Action != CombatAction.Flask)
            {
                // The byte cast wraps, so 300 stores as 44. A flask skips this because the figure
                // it returns is applied when its flight lands.
                target.Damage = (byte)taken;
            }
            // Glide height is the model height times scale, less 0.2 and the body radius. Height
            // 2, scale 1 and radius 0.5 give 1.3.
            CombatCamera.StartGlide(actor.Body, target.Body, actor.Look.Height * actor.Look.Scale - 0.2f - actor.Body.ScaledRadius);
            State = NextState = CombatState.Action;
            ActionActive = true;
            _actionTimer = 0;
        }

        /// <summary>The melee, ranged or flask math behind an action; a melee or ranged strike
        /// also starts the weapon's attack animation.</summary>
        int ResolveAction(Combatant actor, Combatant target)
        {
            AttackOutcome outcome;
            switch (actor.Action)
            {
                case CombatAction.Melee:
                    outcome = ResolveMelee(actor, target);
                    break;
                case CombatAction.Ranged:
                    outcome = ResolveRanged(actor, target);
                    break;
                case CombatAction.MeleeOrRanged:
                    outcome = CanAttack(actor, target, CombatAction.Melee)
                        ? ResolveMelee(actor, target)
                        : ResolveRanged(actor, target);
                    break;
                case CombatAction.Flask:
                    return ThrowFlask(actor, target);
                default:
                    return 0;
            }
            LastAttack = outcome;
            if (WeaponOf(actor) is { } weapon)
            {
                Animate(actor, AttackRequest(weapon.Animation));
            }
            return outcome.Damage;
        }

        /// <summary>The outcome of the most recent melee or ranged action.</summary>
        public AttackOutcome? LastAttack { get; private set; }

        void CheckDeath(Combatant target, int damage)
        {
            // Damage equal to the remaining Hp counts as a death. Hp 10 taking 10 dies, while Hp
            // 11 survives.
            if (target.Sheet.Hp > damage)
            {
                return;
            }
            // A cheat death effect only queues its line. Death is not called, so counts and cells
            // stay as they were.
            if (target.Sheet.Effects.Any(e => e.Effects.Any(x => x is CheatDeathEffect)))
            {
                Lines.Queue(Line(CheatsDeathLine, target));
            }
            else
            {
                Lines.Queue(Line(KilledLine, target));
                Death(target);
            }
        }

        /// <summary>Records a combatant's death: sets the member's died flag, drops immobilising
        /// effects, frees its cells and updates the side counts.</summary>
        internal void Death(Combatant combatant)
        {
            Cue(new CombatantDied(combatant));
            if (combatant.Entity == _rules.Ally
                && Game?.Plugins.TryGet<EntityRecord>(combatant.Entity)?.Member is { } member)
            {
                Game.Flags.TrySet(member.Died, true);
            }
            // The matching effects are copied first because RemoveEffect changes the list being
            // searched.
            foreach (ActiveEffect effect in combatant.Sheet.Effects.Where(e
                         => e.Effects.Any(x => x is ImmobiliseEffect)).ToList())
            {
                combatant.Sheet.RemoveEffect(effect, combatant, this);
            }
            Grid.Vacate(ArenaGrid.CellOf(combatant.Cell.X), ArenaGrid.CellOf(combatant.Cell.Y), combatant.Footprint);
            (int inPlay, int allies, int enemies) = ActiveCounts;
            if (combatant.Hostile)
            {
                ActiveCounts = (inPlay - 1, allies, enemies - 1);
                FirstEnemyDied = true;
            }
            else
            {
                ActiveCounts = (inPlay - 1, allies - 1, enemies);
                if (combatant.Party)
                {
                    Game?.WriteDeathFlags();
                }
                if (combatant.Performing)
                {
                    combatant.StopPerforming(this);
                }
            }
        }

        /// <summary>Takes a body out of the field and starts it fading.</summary>
        /// <param name="fled">Marks the body as having fled rather than fallen.</param>
        internal void FreeBody(Combatant combatant, bool fled = false)
        {
            combatant.Sheet.RemoveAllEffects(combatant, this);
            Fx.ClearForBody(combatant);
            Numbers.Remove(combatant.Slot);
            Gui.MarkGone(combatant.Slot, fled);
            combatant.Freed = true;
            combatant.Mark = null;
            combatant.Body.Field = null;
            if (ReferenceEquals(CameraOwner, combatant))
            {
                CameraOwner = Current;
            }
            combatant.Fading = FadeTicks;
            // A body freed twice is still listed only once for fading.
            if (!_fading.Contains(combatant))
            {
                _fading.Add(combatant);
            }
        }

        /// <summary>Requests an animation on a combatant's body and cues it.</summary>
        internal void Animate(Combatant combatant, int request)
        {
            combatant.Body.Request = request;
            Cue(new CombatantAnimated(combatant, request));
        }

        /// <summary>Advances the action timer; true once a cast's effect has struck, or the
        /// attacker's animation has stopped, and at least <see cref="SwingTicks"/> have passed.</summary>
        bool SwingEnded()
        {
            _actionTimer++;
            if (_cast is { } narrative)
            {
                // A cast waits until its narrative has started, until its effect has struck when
                // it has one, and until SwingTicks have passed. Landed is then set for
                // RemoveFallen.
                if (!narrative.Started || narrative.Fx != null && !narrative.Fx.Struck || _actionTimer < SwingTicks)
                {
                    return false;
                }
                narrative.Landed = true;
                _actionTimer = 0;
                return true;
            }

            // A freed attacker does not wait for its animation to finish, only for the tick count.
            if (Current is not { } attacker
                || !attacker.Freed && attacker.Body.Playing != 0
                || _actionTimer < SwingTicks)
            {
                return false;
            }
            _actionTimer = 0;
            return true;
        }

        /// <summary>Once the swing has ended, launches a missile for a drawn ranged or thrown
        /// action, or lands the action on its target.</summary>
        void StepAction()
        {
            if (!SwingEnded() || Current is not { } attacker || Target < 0 || _slots[Target] is not { } creature)
            {
                return;
            }
            // A target freed before the swing ended gets no landing. The turn goes straight to
            // Result.
            if (creature.Freed)
            {
                State = CombatState.Result;
                Lines.Flush();
                return;
            }

            // When StartFlight fails for want of a missile or model, the action lands at once
            // without a flight.
            if (attacker.Drawn && TargetsA.Selected != 0
                && attacker.Action is CombatAction.Ranged or CombatAction.MeleeOrRanged or CombatAction.Flask
                && StartFlight(attacker, creature))
            {
                State = CombatState.Cast;
                FocusOn(attacker);
                return;
            }
            Land(creature);
        }

        /// <summary>Launches the thrown flask, or the weapon's missile model, from the actor's
        /// hand. Returns <c>false</c> when the weapon has no missile or no model.</summary>
        bool StartFlight(Combatant actor, Combatant target)
        {
            if (actor.HoldsFlask)
            {
                Flight = new MissileFlight(FlaskScene, Hand(actor), target.Body.Sphere.Position,
                    4f, actor.Look.Scale, 0f, 8f);
                // The hand is emptied for the flight. StepFlight restores the visuals through
                // EquipVisuals once the missile has landed.
                actor.EmptyHand();
                Cue(new MissileLaunched(Flight));
                return true;
            }
            WeaponRecord? weapon = WeaponOf(actor);
            if (weapon is null)
            {
                return false;
            }
            Missile? missile = _rules.Missiles?.FirstOrDefault(m => m.Weapon == weapon.Id);
            if (missile is null)
            {
                return false;
            }
            if ((missile.Scene ?? weapon.Model) is not { } scene)
            {
                return false;
            }
            Flight = new MissileFlight(scene, Hand(actor), Middle(target),
                missile.Speed, actor.Look.Scale, missile.Turn, 0f);
            actor.EmptyHand();
            Cue(new MissileLaunched(Flight));
            return true;
        }

        /// <summary>The point of the actor's hand locator, or <see cref="Middle"/> where it has none.</summary>
        static Vector3 Hand(Combatant combatant) => combatant.LocatorAt?.Invoke(combatant.HandLocator) ?? Middle(combatant);

        /// <summary>Half the model's height above the body sphere's centre, less the sphere's radius.</summary>
        static Vector3 Middle(Combatant combatant) => combatant.Body.Sphere.Position with
        {
            Y = combatant.Body.Sphere.Position.Y
                + combatant.Look.Height * combatant.Look.Scale * 0.5f
                - combatant.Body.Sphere.Radius
        };

        /// <summary>Ticks the missile in flight; once it has landed and <see cref="SwingTicks"/>
        /// have passed, restores the thrower's visuals and lands the action, adding a flask's
        /// splash.</summary>
        void StepFlight()
        {
            _actionTimer++;
            if (Flight is { Landed: false } flight)
            {
                flight.Tick();
                return;
            }
            if (_actionTimer < SwingTicks)
            {
                return;
            }
            _actionTimer = 0;
            if (Flight is { } landed)
            {
                Cue(new MissileLanded(landed));
            }
            Flight = null;
            Current?.EquipVisuals(_rules);
            if (Target < 0 || _slots[Target] is not { } target)
            {
                return;
            }
            // Only a flask adds splash damage, worked from the thrower's own Damage field.
            int splashTaken = Current is { Action: CombatAction.Flask } thrower
                ? FlaskExplosion(thrower, target, thrower.Damage)
                : 0;
            Land(target, splashTaken);
        }

        /// <summary>Lands the turn's effect on its target: no damage plays a helped (same side)
        /// or missed reaction, damage is taken and shown, and a dead target plays its death.</summary>
        /// <param name="target">The body the action lands on.</param>
        /// <param name="taken">Extra damage shown on top of the target's own.</param>
        internal void Land(Combatant target, int taken = 0)
        {
            Body body = target.Body;
            // No damage plays a helped reaction when the acting combatant is on the target's side,
            // showing Healed. Any other case plays a dodge.
            if (target.Damage == 0)
            {
                if (Current is { } healer && healer.Hostile == target.Hostile)
                {
                    Animate(target, HelpedRequest);
                    Numbers.Add(target, target.Healed, true);
                }
                else
                {
                    Animate(target, DodgeRequest);
                }
            }
            else
            {
                int damage = target.Damage;
                target.Sheet.TakeDamage(damage, target);
                Animate(target, HitRequest);
                if (KeelsOver(target))
                {
                    Animate(target, DeathRequest);
                    body.Playing = DeathRequest;
                }
                Numbers.Add(target, damage + taken, false);
                // Both figures are reset after showing, so a later Land does not apply them again.
                target.Damage = target.Healed = 0;
            }
            if (target.Sheet.IsDead)
            {
                Animate(target, DeathRequest);
                body.Playing = DeathRequest;
            }
            State = CombatState.Result;
            Lines.Flush();
        }

        /// <summary>Removes the fallen target, then ends the turn once no targets are left.</summary>
        void StepResult()
        {
            _actionTimer++;
            RemoveFallen();
            // The turn ends only once every selection is gone and no aura is active. State must
            // still be Result, since NextTarget may have moved it on.
            if (TargetsA.Selected + TargetsB.Selected != 0 || Current is not { } actor || Aura != null || State != CombatState.Result)
            {
                return;
            }
            EndTurn(actor);
        }

        /// <summary>Once the current target's animation has finished, frees it if dead, deselects
        /// it and moves on to the next selected target.</summary>
        void RemoveFallen()
        {
            if (TargetsA.Selected + TargetsB.Selected == 0 || Target < 0 || _slots[Target] is not { } fallen)
            {
                return;
            }
            // A landed cast moves on from a surviving target after 120 ticks, even while that
            // target's animation is still playing.
            bool intoShot = _cast is { Landed: true } && !fallen.Sheet.IsDead && _actionTimer >= 120;
            // A freed target does not wait. Any other target waits for its animation to stop and
            // for ResultTicks.
            if (!fallen.Freed && !intoShot && (fallen.Body.Playing != 0 || _actionTimer < ResultTicks))
            {
                return;
            }
            _actionTimer = 0;
            _cast = null;
            if (fallen.Sheet.IsDead && !fallen.Freed)
            {
                FreeBody(fallen);
            }
            CameraOwner = Current;
            // The target is deselected from both sets because it may have come from either prompt.
            TargetsA.Deselect(Target);
            TargetsB.Deselect(Target);
            if (TargetsA.Selected + TargetsB.Selected > 0 && Current is { } actor)
            {
                NextTarget(actor);
            }
        }

        /// <summary>Whether an attack animation is at the frame its strike lands on.</summary>
        static bool AtStrike(Combatant combatant, IActorMotion animation)
        {
            int playing = combatant.Body.Playing;
            if (playing < FirstAttackRequest || playing > LastAttackRequest)
            {
                return false;
            }
            // The strike is detected on one exact frame, with the product truncated. StateLength
            // 30 and a share of 0.45 give frame 13.
            return animation.Frame == (ushort)(int)(animation.StateLength * StrikeShare(combatant.Look, playing));
        }

        /// <summary>The share of a strike animation played before the strike lands: the shot
        /// and throw requests have their own, everything else uses <see cref="EntityBody.Strike"/>.</summary>
        public static float StrikeShare(EntityBody look, int request) =>
            request switch
            {
                14 => look.ShotStrike,
                15 => look.ThrowStrike,
                _ => look.Strike
            };

        /// <summary>Settles a body's animation after its model clip has advanced.</summary>
        internal void AfterBodies(Combatant combatant, IActorMotion animation, bool strikes)
        {
            Body body = combatant.Body;
            if (combatant.Fallen)
            {
                return;
            }
            // A body still playing request 9 at the end of its clip, after its request has
            // changed, is marked fallen. From then on it is left alone.
            if (body.Playing == 9 && body.Request != 9
                && animation.Frame >= animation.StateLength)
            {
                // Went down mid animation, whatever its own rest pose was
                combatant.Fallen = true;
                body.Playing = body.Request;
            }
            else
            {
                if (animation.Entered || strikes)
                {
                    body.Playing = body.Request;
                }
                // A one shot request stops once it has been played twice
                if (Array.IndexOf(KeptRequests, body.Request) < 0)
                {
                    int repeats = combatant.OneShot.Request == body.Request ? combatant.OneShot.Repeats + 1 : 1;
                    if (repeats >= 2)
                    {
                        body.Request = 0;
                        repeats = 0;
                    }
                    combatant.OneShot = (body.Request, repeats);
                }
                else
                {
                    combatant.OneShot = default;
                }
            }
        }

        /// <summary>Pulses a tint on every selected combatant of the open prompt and clears it
        /// from the rest.</summary>
        void StepMarks()
        {
            TargetSet overlay = State is CombatState.PlaceArea or CombatState.TargetSpell ? TargetsB : TargetsA;
            foreach (Combatant combatant in Combatants)
            {
                if (!combatant.Freed && overlay.IsSelected(combatant.Slot))
                {
                    // A newly marked combatant starts its pulse from zero.
                    if (combatant.Mark is null)
                    {
                        combatant.MarkTicks = 0;
                    }
                    combatant.MarkTicks++;
                    // The absolute sine keeps the tint between 0 and 1.
                    combatant.Mark = Math.Abs(MathF.Sin(combatant.MarkTicks * 0.05236f));
                    combatant.Tint.Set(1f,
                        new Vector3(combatant.Mark.Value));
                }
                else if (combatant.Mark is not null)
                {
                    combatant.Tint.Clear(1f);
                    combatant.Mark = null;
                }
            }
        }

        /// <summary>Scores an AI combatant's spells over the cells it can reach, keeps the best
        /// and orders them by distance; <c>null</c> when nothing scored.</summary>
        AiScores? ChooseSpellOrAttack(EnemyAI ai)
        {
            AiScores scores = ScoreSpellCells(ai);
            if (scores.Count == 0)
            {
                return null;
            }
            // KeepBest must run after the first sort, and the distance scoring and second sort
            // work only on what it kept.
            scores.Sort(false, Game.Random.Sort);
            scores.KeepBest();
            ScoreByDistance(ai, scores, true);
            scores.Sort(true, Game.Random.Sort);
            return scores;
        }

        /// <summary>Which spell source an AI spell slot stands for.</summary>
        internal static SpellChoice SlotChoice(int slot) => slot switch
        {
            < 5 => new SpellChoice(SpellSourceKind.Known, slot),
            5 => new SpellChoice(SpellSourceKind.Armor),
            6 => new SpellChoice(SpellSourceKind.Shield),
            _ => new SpellChoice(SpellSourceKind.Weapon)
        };

        /// <summary>Scores each of the AI's spell slots on every free cell within its radius,
        /// or on its own cell when it does not move.</summary>
        AiScores ScoreSpellCells(EnemyAI ai)
        {
            Combatant caster = ai.Combatant;
            int radius = caster.Radius;
            bool stationary = radius == 0;
            // Multiplication binds tighter than the mask. The request is four cells per unit of
            // radius squared, times eight spell slots; radius 2 asks for 128. The product is
            // always a multiple of 32, so the mask only caps it below 65536.
            AiScores scores = new(stationary ? 8 : radius * radius * 4 * 8 & 0xFFE0);
            (int startX, int startZ) = Cell8(caster);
            int footprint = caster.Footprint;

            // Scoring runs on the trial set _triesB, starting from the live prompt's cursor.
            // TargetsB is cleared afterwards, so a scoring pass never leaves a spell selection
            // open.
            _triesB.TakeCursor(TargetsB);
            if (!stationary)
            {
                // The caster's own cells are freed for the search so that IsFree accepts cells
                // overlapping where it stands now. They must be occupied again below before
                // returning.
                Grid.Vacate(startX, startZ, footprint);
            }
            for (int slot = 0; slot < 8; slot++)
            {
                if (ai.Slots[slot] is null)
                {
                    continue;
                }
                SpellSource? source = caster.SpellOf(SlotChoice(slot), Game?.Rules.Magic);
                if (source == null)
                {
                    continue;
                }

                if (stationary)
                {
                    ScoreSpellAt(ai, source, slot, startX, startZ, caster.Cell, scores);
                    continue;
                }
                foreach ((int stepX, int stepZ) in Square(startX, startZ, radius))
                {
                    // Masking turns a negative step coordinate into a large one, so -1 becomes
                    // 255. Such a cell is then measured as far from the start.
                    if (ArenaGrid.Distance(stepX & 0xFF, stepZ & 0xFF, startX, startZ) > radius
                        || !Grid.IsFree(stepX, stepZ, footprint))
                    {
                        continue;
                    }
                    ScoreSpellAt(ai, source, slot, stepX, stepZ, new Vector2(stepX, stepZ), scores);
                }
            }
            if (!stationary)
            {
                Grid.Occupy(startX, startZ, footprint);
            }
            TargetsB.Clear();
            return scores;
        }

        /// <summary>Scores one spell cast from one cell: the spell's value plus ten per target
        /// reached and the spell's level.</summary>
        void ScoreSpellAt(EnemyAI ai, SpellSource source, int slot, int x, int z, Vector2 from, AiScores scores)
        {
            Combatant caster = ai.Combatant;
            // Both branches rebuild _triesB, and the check just below reads it. The order matters:
            // with nothing selected, the cell gets no score.
            int reached = IsAreaSpell(source) ? AreaCentre(ai, source, from) : TargetCountScore(caster, source, from);
            if (_triesB.Selected == 0)
            {
                return;
            }
            int value = SpellValues.Value(Game.Rules.Magic, source.Spell, caster, SpellCandidates(), InPlayCombatants(), PartOfDay);
            if (value == 0)
            {
                return;
            }
            int level = source.Known?.Level ?? source.ItemLevel;
            // The sum is masked to a byte, so it wraps. Value 200, six reached and level 3 give
            // 263, which stores as 7. An area spell can report a negative reach: value 20, reach
            // -2 and level 1 give 1.
            scores.Add(x, z, slot + 1, (value + reached * 10 + level) & 0xFF, _slots[_triesB.Cursor]);
        }

        static bool IsAreaSpell(SpellSource source) => source.Spell.Area;

        /// <summary>The combatants the AI's trial spell selection can reach.</summary>
        List<Combatant> SpellCandidates()
        {
            List<Combatant> candidates = new();
            for (int slot = 0; slot < 14; slot++)
            {
                if (_triesB.IsCandidate(slot) && _slots[slot] is { } candidate)
                {
                    candidates.Add(candidate);
                }
            }
            return candidates;
        }

        /// <summary>Every occupied slot taking a turn.</summary>
        IEnumerable<Combatant> InPlayCombatants()
        {
            for (int slot = 0; slot < InPlay; slot++)
            {
                if (_slots[slot] is { } combatant)
                {
                    yield return combatant;
                }
            }
        }

        /// <summary>How many targets beyond the first a single target spell reaches from a cell.</summary>
        int TargetCountScore(Combatant c, SpellSource source, Vector2 from)
        {
            _triesB.RebuildSpell(this, c, source, from, AiAreaCentre);
            // A single target gives 0, so only extra targets add to the score.
            return _triesB.Selected - 1;
        }

        /// <summary>Aims an area spell at the average position of the AI's opponents and counts
        /// opponents caught, less allies caught.</summary>
        int AreaCentre(EnemyAI ai, SpellSource source, Vector2 from)
        {
            Combatant c = ai.Combatant;
            Vector2 average = Vector2.Zero;
            float seats = 0;
            for (int i = 0; i < InPlay; i++)
            {
                if (IsOpponent(ai, _slots[i]))
                {
                    average += _slots[i].Cell;
                    seats++;
                }
            }
            AiAreaCentre = new Vector2(average.X / seats, average.Y / seats);
            _triesB.RebuildSpell(this, c, source, from, AiAreaCentre);
            if (_triesB.Selected == 0)
            {
                return 0;
            }
            int value = 0;
            for (int seat = 0; seat < 14; seat++)
            {
                if (_triesB.IsCandidate(seat) && _slots[seat] is { } landed)
                {
                    // Each combatant caught on the caster's own side subtracts one.
                    value += landed.Hostile == c.Hostile ? -1 : 1;
                }
            }
            return value;
        }

        /// <summary>The largest danger radius the party can bring: a carried flask's, or twice
        /// the casting level of a living member's area spell.</summary>
        int PartyDanger(CombatRecord rules)
        {
            PartyInventory inventory = Game!.Party.Inventory;
            // The first flask listed that the party carries is used, not the largest one.
            int flask = rules.FlaskDanger?
                .FirstOrDefault(f => inventory.Has(f.Item))?.Radius ?? 0;
            for (int i = 0; i < PartySize; i++)
            {
                if (_slots[i] is not { } party || party.Sheet.IsDead)
                {
                    continue;
                }
                foreach (LearnedSpell spell in party.Sheet.Spells)
                {
                    if (spell.Spell.Area)
                    {
                        // An area spell counts as twice its casting level, so level 3 gives 6.
                        flask = Math.Max(flask, 2 * Casting.Level(party.Sheet, SpellSource.From(spell)));
                    }
                }
            }
            return flask;
        }

        /// <summary>Moves the AI's area spell centre to the cell within range that catches the
        /// most opponents less allies.</summary>
        void AimAreaSpell(EnemyAI ai)
        {
            Combatant caster = ai.Combatant;
            SpellSource? source = caster.CurrentSpell(this);
            if (source == null || !IsAreaSpell(source))
            {
                return;
            }
            // Multiplication binds tighter than the mask, so this is (Range * Level) & 0xFF. Range
            // 4 at level 3 gives 12, while range 20 at level 15 gives 300, which wraps to 44.
            int horizon = source.Spell.Range * Casting.Level(caster.Sheet, source) & 0xFF;
            (int startX, int startZ) = Cell8(caster);
            // The search starts from the previous centre. Because bestCount starts at 0 and the
            // comparison is strict, the centre only moves for a positive net count, and ties keep
            // the first cell found.
            byte bestX = (byte)(int)AiAreaCentre.X;
            byte bestZ = (byte)(int)AiAreaCentre.Y;
            int bestCount = 0;
            _triesB.TakeCursor(TargetsB);
            foreach ((int stepX, int stepZ) in Square(startX, startZ, horizon))
            {
                // Cells are tested against the arena edge with a footprint of 1.
                if (Grid.IsOutside(stepX, stepZ, 1) || ArenaGrid.Distance(startX, startZ, stepX & 0xFF, stepZ & 0xFF) > horizon)
                {
                    continue;
                }
                _triesB.RebuildSpell(this, caster, source, caster.Cell, new Vector2(stepX, stepZ));
                if (_triesB.Selected == 0)
                {
                    continue;
                }
                int count = 0;
                for (int pick = 0; pick < 14; pick++)
                {
                    if (_triesB.IsCandidate(pick) && _slots[pick] is { } landed)
                    {
                        // The count is kept in signed byte range, -128 to 127.
                        count = (sbyte)(count + (landed.Hostile != caster.Hostile ? 1 : -1));
                    }
                }
                if (bestCount < count)
                {
                    bestCount = count;
                    bestX = (byte)stepX;
                    bestZ = (byte)stepZ;
                }
            }
            // The trial cursor is handed back so the live prompt keeps the cursor the scoring
            // moved to.
            TargetsB.TakeCursor(_triesB);
            AiAreaCentre = new Vector2(bestX, bestZ);
        }

        /// <summary>Whether a combatant's current spell targets its own side.</summary>
        bool IsFriendlySpell(Combatant c) => c.CurrentSpell(this)?.Spell.TargetType == SpellTargetType.Party;
    }
}
