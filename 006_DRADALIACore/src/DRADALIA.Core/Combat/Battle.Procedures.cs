/*
 * Handles the bookkeeping between actions of a Battle: counting who can still fight, ending the
 * battle in defeat or victory, closing a round and preparing the next combatant's turn. EndRound
 * drains performers' stamina, ages effects, spawns reserves and rebuilds the turn order, which
 * sets Current. BeginTurn then points the camera, announces the combatant and chooses the AI or
 * Turn state. Smaller helpers spend used-up items, stow a held flask, roll drops, match
 * resistances and judge attack outcomes.
 */
using System.Numerics;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

public sealed partial class Battle
{
    /// <summary>
    /// Skips combatants that are gone, inactive or dead, and splits the rest into hostile foes and
    /// allies, so Live always equals Allies plus Foes.
    /// </summary>
    private (int Live, int Allies, int Foes) CountActive()
    {
        int live = 0, allies = 0, foes = 0;
        foreach (Combatant c in Combatants)
            if (c.Gone || !c.Active || c.Sheet.IsDead) { continue; }
            else { live++; if (c.Hostile) foes++; else allies++; }
        return (live, allies, foes);
    }

    private bool CheckEnd((int Live, int Allies, int Foes) count)
    {
        // Allies are checked first, so a count with no allies and no foes ends in defeat.
        if (count.Allies == 0) { Defeat(); return true; }
        if (count.Foes == 0) { Win(); return true; }
        return false;
    }

    private void Defeat()
    {
        State = CombatState.Defeat;
        Lose();
        // The Defeat state and Lose take effect even with no current combatant; only the text
        // needs one.
        if (Current == null) return;

        Write(CombatText(PartyIncapacitated));
        if (NonLethal) Lines.Lock(CombatText(SparedLine), Rule.Speaker);
    }

    private void Win()
    {
        // Kill flags and rewards are settled before the state becomes Victory and the fade starts.
        SetKillFlags();
        TallyRewards();
        State = CombatState.Victory;
        Fade.Out(FadeOutPerTick);

        if (Current != null && Rule?.QuietVictory != true) Write(CombatText(Victorious));
    }

    private bool EndRound()
    {
        // A true result from ShadowAura skips the whole round close; otherwise the method always
        // returns false.
        if (ShadowAura()) return true;

        for (int i = 0; i < InPlay; i++)
        {
            Combatant? c = _slots[i];
            if (c == null) continue;
            if (c.Performing)
            {
                // A performer with no modified stamina left stops performing; otherwise it pays
                // one stamina per round.
                if (c.Sheet.Stats.Modified(Stat.Stamina) <= 0) c.StopPerforming(this);
                else c.Sheet.DrainStamina(1);
            }
            c.Moves = 0;
            c.Flags &= ~CombatantFlags.Moved;
        }

        foreach ((Combatant c, EffectAgeing ag) in AgeEffects())
        {
            // Damage and healing numbers are shown before a death is handled, and a death also
            // frees the body.
            if (c.Freed) continue;
            Numbers.Add(c, ag.Damage, false);
            Numbers.Add(c, ag.Healed, true);
            if (ag.Died) { Death(c); FreeBody(c, false); }
        }

        SpawnReserves();
        // The toggle flips before Build, so the new order is built with the opposite toggle each
        // round.
        Order.Toggle = !Order.Toggle;
        Order.Build(this, Game.Random.Combat);
        Current = Order.Current(this);
        return false;
    }

    private void BeginTurn(Combatant combatant)
    {
        CameraOwner = combatant;
        Camera.Follow();
        Camera.Anchor(combatant.Body.Sphere.Position);

        if (combatant.Flags.HasFlag(CombatantFlags.Newcomer))
        {
            // Clearing Newcomer means the join line is only written on the combatant's first turn.
            combatant.Flags &= ~CombatantFlags.Newcomer;
            Write(Line(combatant.Performing ? KeepsPerforming : JoinsTheBattle, combatant));
        }
        else
        {
            Write(Line(combatant.Performing ? KeepsPerforming : BeginsAction, combatant));
        }

        combatant.SyncFromBody(this);
        combatant.SaveStartPosition();
        Ring.Update(this, combatant);
        combatant.PlaceField(this);

        // Only AI that has the Plays flag checks fleeing; the second argument is true when the
        // leader is gone or this is not the leader's slot.
        if (combatant.Ai is { } plays && plays.Flags.HasFlag(AiFlags.Plays))
            CheckFlee(combatant, LeaderGone || combatant.Slot != LeaderSlot);

        // A held flask whose potion is no longer in the party inventory, or that has no Game to
        // check against, is dropped, and the action and visuals are reset.
        if (combatant.HoldsFlask && (Game is null || !Game.Party.Inventory.Has(combatant.Potion!.Id)))
        {
            combatant.Action = CombatAction.None;
            combatant.Potion = null;
            combatant.Drawn = false;
            combatant.EquipVisuals(_rules);
        }

        State = NextState = combatant.Controlled ? CombatState.AI : CombatState.Turn;
        _stickCentred = true;

        if (!combatant.Fleeing) RebuildTargets(combatant);
    }

    private static void SpendItem(Combatant c)
    {
        // The spell must come from gear at a valid index, and only a scroll or amulet with zero
        // charges is removed, which also clears the spell choice.
        if (c.Spell.Source != SpellSourceKind.Gear || c.Spell.Index >= c.Sheet.Equipment.Gear.Count) return;
        ItemInstance? item = c.Sheet.Equipment.Gear[c.Spell.Index];
        if (item is not { Charges: 0 } || item.Item.Kind is not (ItemKind.Scroll or ItemKind.Amulet)) return;
        c.Sheet.Equipment.RemoveGear(c.Spell.Index);
        c.Spell = SpellChoice.None;
    }

    private void StowHeldItem(Combatant c)
    {
        // Runs only when a flask is held in the weapon slot and a Game exists; the removed item
        // goes back to the party inventory as one unit.
        if (!(c.HoldsFlask && c.Sheet.Equipment.Weapon != null) || Game == null) return;
        ItemInstance? held = c.Sheet.Equipment.RemoveWeapon();
        if (held != null) Game.Party.Inventory.Add(held.Item, 1, held);
        c.EquipVisuals(_rules);
    }

    private string Line(int offset, Combatant combatant) =>
        CombatText(offset).Replace("%s", combatant.Sheet.Name, StringComparison.Ordinal);

    /// <summary>
    /// Caps the raw base skill at 10, so 14 gives 10 and 7 stays 7.
    /// </summary>
    internal static int CappedSkill(Characters.Character c, SkillId skill) =>
        (sbyte)Math.Min(c.Skills.RawBase(skill), 10);

    private sealed class CastUnderway
    {
        public CastUnderway(Combatant caster, Combatant target, SpellRecord spell, SpellVisualKind kind,
            bool files, Vector2? teleportTo)
        {
            Caster = caster; Target = target; Spell = spell; Kind = kind; Files = files; TeleportTo = teleportTo;
        }

        public Combatant Caster { get; }
        public Combatant Target { get; }
        public SpellRecord Spell { get; }
        public SpellVisualKind Kind { get; }
        public bool Files { get; }
        public Vector2? TeleportTo { get; }
        public SpellFxCast? Fx { get; set; }
        public bool Started { get; set; }
        public bool Seen { get; set; }
        public int Waited { get; set; }
        public bool Landed { get; set; }
    }

    /// <summary>
    /// Distance is measured in the X–Z plane relative to Origin; the spot is clear when every
    /// combatant that is not freed lies farther away than its scaled radius plus radius.
    /// </summary>
    bool SpotIsClear(Vector2 at, float radius) => Combatants.All(c => c.Freed ||
        Vector2.Distance(new Vector2(c.Body.Sphere.Position.X - Origin.X, c.Body.Sphere.Position.Z - Origin.Z),
            at) > c.Body.ScaledRadius + radius);

    void RollDrop(RecordId? item, int chance, IRandom random)
    {
        if (chance == 0 || item is not { } it) return;
        // A roll above chance gives no drop, so chance 25 drops on rolls of 25 or less, and each
        // drop adds the item's value to the experience pool.
        if (RandomExtensions.RollD(random, 1, 100) > chance) return;
        Add(it, 1);
        ExperiencePool += ExperienceValue(it);
    }

    static int ShadowMargin(int to, int from, ShadowBoost boost)
    {
        // The difference wraps to sbyte, and anything below 1 uses boost.Least: to 9 from 4 gives
        // 5, while to 5 from 8 gives -3 and so uses Least.
        int d = (sbyte)(to - from);
        return d < 1 ? boost.Least : d;
    }

    void AddItemSpellRow(ItemInstance? item, SpellChoice choice, List<CombatMenuRow> rows)
    {
        ItemSpell? kept = item?.Item.Bonuses.Spell;
        SpellRecord? spell;
        // A row is added only for an item with a spell bonus, positive charges and a spell the
        // rules can resolve.
        if (kept is null || item!.Charges is not > 0 || (spell = Game.Rules.Magic.Spell(kept.Spell)) is null) return;
        rows.Add(new CombatMenuRow(CombatMenuChoice.ItemSpell, spell.Name, item.Item.Icon,
            CombatMenu.ItemSpellColor, choice, null));
    }

    /// <summary>
    /// An exact match always resists; Physical also covers Cutting and Smashing, and Magic covers
    /// every element except None, Physical, Cutting, Smashing and Holy.
    /// </summary>
    internal static bool Resists(Element resistance, Element element) => resistance == element
        || (resistance == Element.Physical && element is Element.Cutting or Element.Smashing)
        || (resistance == Element.Magic && element is not (Element.None or Element.Physical
            or Element.Cutting or Element.Smashing or Element.Holy));
}

public sealed record BattleSpoils(int Gold, int Experience, ItemPile Loot,
    IReadOnlyList<Characters.Character> Levelled);

public readonly record struct AimMarker(Vector2 Centre, float Radius, bool Spell);

public readonly record struct AttackOutcome(int Chance, int Roll, int Adjusted, int Damage, bool Behind)
{
    public bool Hit => Adjusted < Chance;

    /// <summary>
    /// With Chance 50, Roll 60 and Adjusted 40, the attack hits and, because the adjustment changed
    /// the roll, it is critical.
    /// </summary>
    public bool Critical => Hit && Roll != Adjusted;
}
