using System.Collections.Immutable;
using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Plugins;
using DRADALIA.Core.Items;
using DRADALIA.Core.Magic;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Trek;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Combat;

/// <summary>The battle session: arena, combatants, FSM, and camera.</summary>
public sealed partial class Battle : IMagicHost
{
    /// <summary>Can the AI cast this chosen spell? 96-09:0x1b1de.</summary>
    private bool AiCanCast(Combatant c, SpellSource source, Combatant t)
    {
        // `is not > 0` rejects null charges as well as zero.
        if (source.IsItem && source.Item.Charges is not > 0)
        {
            return false;
        }

        if (
            Casting.Cost(source.Spell, Casting.Level(c.Sheet, source))
            > c.Sheet.Stats.Modified(Stat.Stamina)
        )
        {
            return false;
        }
        return Casting.TimeAllows(source.Spell, PartOfDay);
    }

    /// <summary>A variable, not a rule: turn state only.</summary>
    private bool MenuMayOpen =>
        State is CombatState.Turn or CombatState.TargetAttack
            or CombatState.TargetSpell or CombatState.PlaceArea
            or CombatState.TargetThrown or CombatState.TroubadourPrompt;

    public bool OpenMenu(bool items)
    {
        // No menu opens during a fade or while a line is held on screen.
        if (Fade.Fading || (Lines.Hold != null)) return false;
        Combatant? actor = Current;

        if (actor is not { Controlled: false } || !MenuMayOpen || Menu != null)
        {
            return false;
        }
        // This unwinds any targeting in progress, returning a held potion to the pack, before the
        // menu takes over.
        CancelToTurn(actor);
        actor.Body.Request = 0;
        int slot = actor.PartySlot(Game.Party);
        int[] cursors = items ? _itemCursors : _spellCursors;
        // A combatant outside the party has no saved cursor and opens at -1.
        int cursor = slot >= 0 ? cursors[slot] : -1;
        CombatText? text = _rules.Text;

        Menu = items
            ? new CombatMenu(true, ItemRows(actor), text?.NoItems, cursor)
            : new CombatMenu(false, SpellRows(actor), text?.NoSpells, cursor);
        State = items ? CombatState.MenuItems : CombatState.MenuSpells;
        return true;
    }

    public void MoveMenu(int by)
    {
        if (State is CombatState.MenuSpells or CombatState.MenuItems)
            Menu?.Move(by);
    }

    public bool CloseMenu(bool items)
    {
        CombatMenu? menu = Menu;
        if (menu == null || menu.Items != items) return false;

        if (Current is not { } actor) return false;
        // State returns to Turn before Choose, because Choose may move it on to a targeting state.
        State = CombatState.Turn;
        Menu = null;
        if (menu.Current is not { } row) return true;
        int slot = actor.PartySlot(Game.Party);
        // The cursor is saved only for party members, and only when a row was chosen. Closing an
        // empty menu keeps the old cursor.
        if (slot >= 0) (items ? _itemCursors : _spellCursors)[slot] = menu.Cursor;
        Choose(actor, row);
        return true;
    }

    private void StepMenu()
    {
        Menu?.Tick();
    }

    public IReadOnlyList<CombatMenuRow> SpellRows(Combatant c)
    {
        List<CombatMenuRow> rows = [];
        Character sheet = c.Sheet;
        int healer = sheet.Skills.Modified(Skill.Healer);
        int stamina = sheet.Stats.Modified(Stat.Stamina);
        CombatText? text = _rules.Text;
        // Fewer healer points need more stamina: healer 3 needs 8 stamina for the laying on of
        // hands and 2 for herbs. From healer 10 upward the floor of 1 applies.
        if (healer != 0 && stamina >= Math.Max(1, 11 - healer))
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.LayOnHands,
                    text?.LayOnHands ?? "",
                    CombatMenu.HealerIcon,
                    CombatMenu.SkillColor,
                    default,
                    null
                )
            );
        RecordId herb = Game.Party.Inventory.Catalog.Rules.Herb;
        if (
            healer != 0
            && Game.Party.Inventory.Has(herb)
            && stamina >= Math.Max(1, 5 - healer)
        )
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.HealWithHerbs,
                    text?.HealWithHerbs ?? "",
                    CombatMenu.HealerIcon,
                    CombatMenu.SkillColor,
                    default,
                    null
                )
            );
        if (sheet.Skills.Modified(Skill.Troubadour) != 0)
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.Perform,
                    text?.Perform ?? "",
                    CombatMenu.PerformIcon,
                    CombatMenu.SkillColor,
                    default,
                    null
                )
            );
        MagicRules magic = Game.Rules.Magic;
        List<(string Name, int Index, SpellRecord Spell)> spells = [];
        for (int i = 0; i < sheet.Spells.Count; i++)
        {
            SpellRecord s = sheet.Spells[i].Spell;
            // Reagents are items the party carries, not gold.
            RecordId? reagent = magic.ReagentItem(s.Reagent);
            if (reagent is { } r && !Game.Party.Inventory.Has(r))
                continue;
            // Day-only magic cannot be cast at night.
            if (
                PartOfDay == PartOfDay.Night
                && s.Effects is { } es
                && es.Any(e => e is HealPerRoundEffect { DayOnly: true })
            )
                continue;
            spells.Add((s.Name, i, s));
        }
        // Rows are sorted ordinally, so uppercase names come before lowercase. Each keeps its
        // index into sheet.Spells, which is what SpellChoice refers to.
        foreach ((string name, int index, SpellRecord s) in spells.OrderBy(
            k => k.Name,
            StringComparer.Ordinal
        ))
        {
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.Spell,
                    name,
                    CombatMenu.SchoolIcon(s.School),
                    CombatMenu.SpellColor,
                    new SpellChoice(SpellSourceKind.Known, index),
                    null
                )
            );
        }
        return rows;
    }

    public IReadOnlyList<CombatMenuRow> ItemRows(Combatant c)
    {
        List<CombatMenuRow> rows = [];
        PartyInventory inv = Game.Party.Inventory;
        foreach (Item item in inv.Catalog.All)
        {
            // The item must be usable in battle and carried. CanDrink then filters per character,
            // so two combatants can see different lists.
            if (!Potions.Use(item).HasFlag(PotionUse.DrinkInBattle) || !inv.Has(item.Id))
                continue;
            if (
                Potions.CanDrink(c.Sheet, item, inBattle: true)
                != DrinkResult.Drunk
            )
                continue;
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.Potion,
                    item.Name,
                    CombatMenu.PotionIcon,
                    CombatMenu.PotionColor,
                    default,
                    item
                )
            );
        }
        Equipment eq = c.Sheet.Equipment;
        void Add(ItemInstance? i, SpellChoice sk)
        {
            // Gear with no spell bonus, or whose spell is not in the rules, adds no row.
            if (i?.Item.Bonuses.Spell is not { } kept || Game.Rules.Magic.Spell(kept.Spell) is not { } s)
                return;
            rows.Add(
                new CombatMenuRow(
                    CombatMenuChoice.ItemSpell,
                    i!.Item.Name,
                    CombatMenu.SchoolIcon(s.School),
                    CombatMenu.SpellColor,
                    sk,
                    null,
                    i.Charges
                )
            );
        }
        // Weapon, shield and armor each have one place, so their index is always 0. Gear uses its
        // list position.
        Add(eq.Weapon, new SpellChoice(SpellSourceKind.Weapon, 0));
        Add(eq.Shield, new SpellChoice(SpellSourceKind.Shield, 0));
        Add(eq.Armor, new SpellChoice(SpellSourceKind.Armor, 0));
        for (int k = 0; k < eq.Gear.Count; k++)
            Add(eq.Gear[k], new SpellChoice(SpellSourceKind.Gear, k));
        return rows;
    }

    private void Choose(Combatant c, CombatMenuRow row)
    {
        switch (row.Choice)
        {
            case CombatMenuChoice.Spell:
            case CombatMenuChoice.ItemSpell:
                c.Spell = row.Spell; // the char's spells, or the worn item
                BeginSpellTargeting(c);
                break;
            case CombatMenuChoice.Potion:
                if (row.Potion is not { } potion)
                    return;
                c.HoldPotion(potion, this);
                State = CombatState.TargetAttack;
                TargetsA.BeginAttack(this, c); // aims at the last target (8-9A)
                // An empty slot under the cursor falls back to the thrower's own cell, for both
                // aim and camera.
                ThrownAim = _slots[TargetsA.Cursor]?.Cell ?? c.Cell;
                CameraOwner = _slots[TargetsA.Cursor] ?? c;
                break;
            case CombatMenuChoice.LayOnHands:
            case CombatMenuChoice.HealWithHerbs:
                // Both healing flags are cleared first, so at most one mode is ever set.
                c.Flags &= ~(CombatantFlags.LayOnHands | CombatantFlags.HealWithHerbs);
                c.Flags |= row.Choice == CombatMenuChoice.LayOnHands
                    ? CombatantFlags.LayOnHands
                    : CombatantFlags.HealWithHerbs;
                if (c.Performing)
                    c.StopPerforming(this);
                State = CombatState.TargetAttack;
                TargetsA.BeginAttack(this, c); // your own body is the last pick (8-9A)
                CameraOwner = TargetsA.Candidates > 0
                    ? _slots[TargetsA.Cursor]
                    : c;
                break;
            case CombatMenuChoice.Perform:
                State = CombatState.TroubadourPrompt;
                TargetsA.Rebuild(this, c);
                break;
        }
    }

    private void CancelToTurn(Combatant? c)
    {
        if (State == CombatState.Turn)
            return;
        bool holding = State == CombatState.TargetAttack;
        // This is captured before ReturnToTurn changes State, since afterwards the potion hold
        // could no longer be told apart.
        ReturnToTurn(c);
        // A held potion walks back into the pack.
        if (holding)
            c.RevertAction(Game.Party.Inventory, _rules);
    }

    private void BeginSpellTargeting(Combatant c)
    {
        if (c.Controlled)
            return;
        SpellSource? source = c.CurrentSpell(this);
        if (source is null)
            return;
        if (source.Spell.Placed)
        {
            State = CombatState.PlaceArea;
            FocusOn(c);
            TargetsB.Rebuild(this, c);
            return;
        }
        State = CombatState.TargetSpell;
        TargetsB.BeginSpell(this, c);
        if (TargetsB.Order.Count > 0)
            CameraOwner = _slots[TargetsB.Order[0]]!;
    }

    private bool ConfirmSpell(Combatant c)
    {
        bool placed = State == CombatState.PlaceArea;
        TargetsA.Clear();
        TargetsB.ClearCandidates();

        // An empty selection counts as handled and returns to the turn without casting.
        if (TargetsB.Selected == 0)
        {
            ReturnToTurn(c);
            return true;
        }
        Target = TargetsB.SelectedSlots.Last();
        // A placed transport spell is refused where its caster can't land
        // (96-09:0x1ac94).
        if (
            placed
            && c.CurrentSpell(this)?.Spell.Effects?.Any(
                e => e is TeleportEffect
            ) == true
            && (!SpotIsClear(c, AreaAim) || !TeleportLands(c, AreaAim))
        )
            return false;
        CameraOwner = c; // the view settles on the caster to face
        _aimTurn = null;
        c.CastMargin = 0; // the next retarget opens at aim 0 (96-09:0x19a13)
        Combatant? t = _slots[Target];
        // A missing target, or the caster itself, skips the facing turn and goes straight to
        // Facing.
        if (t != null && t != c)
        {
            // One keypress faces squarely and casts (96-09:0x1ae1a).
            FaceCombatant(c, t);
        }
        else
            State = CombatState.Facing;
        return true;
    }

    /// <summary>
    /// FS5E reads the bits of the cell the transport lands on and refuses
    /// any object in them (96-09:0x1d9ba).
    /// </summary>
    internal bool TeleportLands(Combatant c, Vector2 point) =>
        !Grid.IsOccupied((int)point.X, (int)point.Y, c.Footprint);

    /// <summary>The friendly-fire rule: can't throw on your head (96-09:0x1d9de).</summary>
    private bool SpotIsClear(Combatant c, Vector2 point)
    {
        foreach (Combatant o in Combatants)
        {
            if (o == c || o.Freed || o.Sheet.IsDead)
                continue;
            Vector3 w = o.Body.Sphere.Position - Origin;
            // Clear means no living, unfreed combatant lies within the two radii summed.
            if (
                Vector2.Distance(point, new Vector2(w.X, w.Z))
                <= o.Body.ScaledRadius + c.Look.Radius * c.Look.Scale
            )
                return false;
        }
        return true;
    }

    private void MoveArea(PlayerInput input)
    {
        Combatant? caster = Current;
        if (caster is null || input.Stick == Vector2.Zero)
            return;
        SpellSource? source = caster.CurrentSpell(this);
        if (source is null)
            return;

        Vector2 look = Camera.LookXZ;
        Vector2 screen = new Vector2(-input.Stick.X, input.Stick.Y);
        Vector2 step = Facing.Rotate(screen, look.X, look.Y);
        step = SafeNormalize.Of(step); // view degeneracy — not a rule
        // Each input moves the aim 0.2 cells in the view-relative direction.
        Vector2 aim = AreaAim + step * 0.2f;

        // The cell (87F6) and the spell's range from the point it started.
        aim = Vector2.Clamp(
            aim,
            Vector2.Zero,
            new Vector2(Grid.Width, Grid.Depth)
        );
        // Once the clamp holds the aim still at an edge, the rebuild is skipped.
        if (aim == AreaAim)
            return;
        Vector3 from = caster.Body.Sphere.Position - Origin;
        Vector2 start = new(from.X, from.Z);
        Vector2 delta = aim - start;
        int level = Casting.Level(caster.Sheet, source);
        // The range grows with level: Range 2 at level 3 keeps the aim within 6 cells of the
        // caster.
        int range = source.Spell.Range * level;
        // Normalizing a zero vector would give NaN, so an aim on the caster's own spot is left as
        // it is.
        if (delta.LengthSquared() > 0f)
            aim = start + Vector2.Normalize(delta) * MathF.Min(delta.Length(), range); // lint-allow: direction normalisation (not range)
        AreaAim = aim;
        TargetsB.Rebuild(this, caster);
    }

    /// <summary>The ring's radius in cells, or nothing if it isn't drawn.</summary>
    public AimMarker? Aim
    {
        get
        {
            Combatant? caster = Current;
            if (caster == null)
                return null;
            switch (State)
            {
                case CombatState.TargetSpell:
                case CombatState.PlaceArea:
                    SpellSource? source = caster.CurrentSpell(this);
                    if (source is null)
                        return null;
                    int level = Casting.Level(caster.Sheet, source);
                    if (State == CombatState.TargetSpell)
                        return new AimMarker(
                            AreaAim,
                            source.Spell.Range * level,
                            true
                        );
                    return new AimMarker(
                        AreaAim,
                        // A transport spell struck at range brings its
                        // caster to the aimed cell: the ring sits where he
                        // lands (96-09:034B).
                        source.Spell.Effects?.Any(e => e is TeleportEffect)
                            == true
                            ? 1
                            : level,
                        true
                    );
                case CombatState.TargetThrown:
                    return new AimMarker(ThrownAim, 1, false);
            }
            return null;
        }
    }

    private int CastCurrentSpell(Combatant a, Combatant t)
    {
        SpellSource? source = a.CurrentSpell(this);
        if (source is null)
        {
            return 0;
        }

        // a char aims before the strike lands, so this cast resists at the
        // aim they struck on; an enemy aims at the strike itself (96-09:0x1b2e9).
        bool prepared = a.Flags.HasFlag(CombatantFlags.Acted);
        // -1 marks an unprepared cast. A prepared one resists at the margin stored when the aim
        // was struck.
        int margin = prepared ? a.CastMargin : -1;
        // While this flag is set, a teleport destination is stored in _teleportTo instead of
        // moving the caster. It is carried in the CastUnderway and applied in StartCastFx, so the
        // caster moves with the visual.
        _deferTeleport = true;
        CastOutcome outcome = CastAt(a, source, t, ref prepared, ref margin);
        _deferTeleport = false;
        a.CastMargin = MarginAfter(outcome, margin);
        // These refusals drop the chosen spell and its targets (96-09:0x1ae9f,0x19e5b).
        if (outcome.Refusal is CastRefusal.TooFarAway or CastRefusal.OutOfView or CastRefusal.Failed)
        {
            a.Spell = SpellChoice.None;
            TargetsB.Clear();
        }

        // The amount is 0 unless the spell did damage; damage of nothing
        // prints the cast and the resist lines.
        int result = outcome.Result == CastResult.Damage ? outcome.Damage : 0;
        if (outcome.Result == CastResult.Damage && result == 0)
        {
            Say(CastsLine, a.Sheet.Name, source.Spell.Name);
            SayQueued(ResistsLine, t.Sheet.Name);
        }
        // The cast animation: overlaid until its frame count runs out, then
        // back to standing. The visual effect of the spell is up to the host.
        Animate(a, CastRequest);
        a.Audio.Cast = source.Spell.Cast;
        // A refused or fizzled cast shows the caster's failure, not the bolt.
        SpellVisualKind kind =
            outcome.Result == CastResult.NotCast ? SpellVisualKind.Failed
            : outcome.Result == CastResult.Resisted ? SpellVisualKind.Resisted
            : SpellVisualKind.Cast;
        // The last flag is true only when damage landed or the spell left an effect. StartCastFx
        // uses it to decide whether to lend the visual to that effect.
        _cast = new CastUnderway(a, t, source.Spell, kind, result != 0 || outcome.Result == CastResult.Effect, _teleportTo);
        // Cleared so a later cast cannot carry this destination.
        _teleportTo = null;
        // A look with no strike fraction starts the visual at once; otherwise StepCastStart starts
        // it later.
        if (a.Look.CastStrike <= 0f)
            StartCastFx(_cast);
        return result;
    }

    /// <summary>
    /// The visual goes out at the strike, or when the act gives up at the
    /// frame where it would have (96-09:0x1aede).
    /// </summary>
    private void StartCastFx(CastUnderway cast)
    {
        cast.Started = true;
        if (cast.TeleportTo is { } to)
            MoveTo(cast.Caster, to);
        cast.Fx = Fx.Start(cast.Caster, cast.Target, cast.Spell, cast.Kind);
        // The effect the spell left on the target takes its visual.
        if (
            cast.Fx != null
            && cast.Files
            && cast.Target.Sheet.Effects.FirstOrDefault(e =>
                e.Source == cast.Spell.Id && e.Visual == null
            ) is { } lent
        )
            lent.Visual = cast.Fx;
    }

    /// <summary>
    /// The effect goes out with a cast animation's strike frame, or when
    /// the act gives up waiting for one (96-09:0x1aede).
    /// </summary>
    private void StepCastStart(CastUnderway cast, IActorMotion? animation)
    {
        Body body = cast.Caster.Body;
        if (body.Playing == 5)
            cast.Seen = true;
        bool waiting =
            animation != null
            && !cast.Caster.Freed
            && (
                !cast.Seen
                || (
                    body.Playing == 5
                    && animation.Frame
                        < (int)(animation.StateLength * cast.Caster.Look.CastStrike)
                )
            );
        // Before the cast animation is seen, the effect waits at most three ticks. Once the
        // animation is seen it waits for the strike frame, with no cap. StateLength 40 and
        // CastStrike 0.5 put that frame at 20.
        if (waiting && (cast.Seen || ++cast.Waited <= 3))
        {
            return;
        }

        StartCastFx(cast);
    }

    /// <summary>
    /// A spell that was not lost leaves the resistance its aim had (0);
    /// one that was refused or fizzled wins nothing (96-09:0x1b485).
    /// </summary>
    internal static int MarginAfter(CastOutcome outcome, int castMargin) =>
        outcome.Result == CastResult.NotCast
        && outcome.Refusal
            is not (
                CastRefusal.TooFarAway
                or CastRefusal.OutOfView
                or CastRefusal.OutClassed
                or CastRefusal.Clumsy
            )
        ? -2
        : castMargin;

    /// <summary>
    /// The vial strikes on the body: the broken-glass sheet and the
    /// shatter on it, sustained the spell's own way (97-04:0x5061).
    /// </summary>
    private void AttachPotionVisual(Combatant on, ItemRecord potion)
    {
        Animate(on, 5);
        SpellFxCast? fx = Fx.StartPotion(on, potion);
        if (fx is not null)
        {
            DRADALIA.Core.Magic.ActiveEffect? effect = on.Sheet.PotionEffects.FirstOrDefault(
                e => e.Source == potion.Id && e.Visual == null
            );

            if (effect is not null)
            {
                effect.Visual = fx;
            }
        }
    }

    /// <summary>Click steps through the picks, confirm faces one.</summary>
    private bool NextTarget(Combatant c)
    {
        // Attack picks take precedence over spell picks.
        int next = TargetsA.Selected > 0 ? TargetsA.SelectedSlots.First()
            : TargetsB.Selected > 0 ? TargetsB.SelectedSlots.First()
            : -1;
        if (next < 0 || _slots[next] is not { } actor)
            return false;
        Target = next;
        if (actor == c)
        {
            // …and your own feet (5-4) are the last word; you spin to face them.
            State = CombatState.Facing;
        }
        else
        {
            FaceCombatant(c, actor);
        }
        return true;
    }

    // ─── Text ───────────────────────────────────────────────────────────────
    // Both routes queue: Say is an overwrite and would erase what is
    // mid-way down the screen. A combat line takes its place in the one
    // queue, so the battle's lines and the dead's comment never trample
    // one another.

    private void SayBoth(int offset, params string[] values)
    {
        Say(offset, values);
        // The line Say just showed is also queued, so it is not lost when the next line overwrites
        // the screen.
        Lines.Queue(Lines.Shown);
    }

    private void SayQueued(int offset, params string[] values)
    {
        string line = Format(CombatText(offset), values);
        Lines.Queue(line);
    }

    private static string Format(string line, params string[] values)
    {
        foreach (string value in values)
        {
            int at = line.IndexOf("%s", StringComparison.Ordinal);
            if (at < 0)
                break;
            // Each value fills the first remaining %s. Extra values are dropped, and extra
            // placeholders stay in the text.
            line = string.Concat(line.AsSpan(0, at), value.AsSpan(), line.AsSpan(at + 2));
        }
        return line.ToString();
    }

    /// <summary>
    /// A missing Common record, or a line past its end, gives an empty string.
    /// </summary>
    private string CommonText(int line) =>
        Game.Plugins.All<StringsRecord>("strings").FirstOrDefault(s =>
                s.Name == "Common"
            )?.Lines.ElementAtOrDefault(line)
        ?? "";

    // ─── Math (96-09:0x1ade9..0x1b250) ──────────────────────────────────────

    /// <summary>
    /// The request for an attack animation; out of range falls back to
    /// 18 (96-09:0x189a2).
    /// </summary>
    public static int AttackRequest(int animation) =>
        animation >= 0 && animation < AttackRequests.Count ? AttackRequests[animation] : OtherAttackRequest;

    /// <summary>
    /// The tier of a strength: the first boundary it doesn't pass.
    /// </summary>
    public static int StrengthTier(int strength)
    {
        // The first tier whose boundary is at least the strength wins. With boundaries [10, 20],
        // 15 gives 1, and 25 runs past them all to give Count, 2.
        for (int i = 0; i < StrengthTiers.Count; i++)
            if (strength <= StrengthTiers[i])
                return i;
        return StrengthTiers.Count;
    }

    /// <summary>The weapon in hand, or null empty-handed.</summary>
    public static WeaponRecord? WeaponOf(Combatant c) =>
        c.Sheet.Equipment.Weapon?.Item.Weapon;

    /// <summary>
    /// Is the target between the attacker and the view? The attacker's
    /// aim column must be within half a cell of the target's spot
    /// (96-09:0x19c04) and their two faces within 45 degrees, the dot
    /// product of their vectors rounded to six decimals
    /// (96-09:0x19c92). No height or blocker is in the test.
    /// </summary>
    public static bool IsBehind(Combatant attacker, Combatant target)
    {
        if (!IsAimedAt(attacker, target.Cell))
            return false;
        float dot = Vector2.Dot(attacker.Facing, target.Facing) * 1_000_000f;
        // Away-from-zero, not the default midpoint-to-even (96-01:55ac,55c6).
        dot = dot >= 0f ? MathF.Floor(dot + 0.5f) : -MathF.Floor(0.5f - dot);
        // 0.7071 is about cos 45°, so the two facings must lie within 45 degrees of each other.
        return dot / 1_000_000f >= 0.7071f;
    }

    private static bool IsAimedAt(Combatant attacker, Vector2 at)
    {
        float reach = Vector2.Distance(attacker.Cell, at);
        // When both stand on the same cell there is no direction to test, so the test passes.
        if (reach == 0f)
        {
            return true; // same spot: aimed by definition
        }

        // This projects the attacker's facing out to the target's distance. Attacker (0,0) facing
        // (1,0) and target (3,0.4): reach is about 3.03, the point is (3.03,0), and it falls
        // inside the half-cell box.
        float x = (attacker.Facing.X * reach) + attacker.Cell.X;
        float z = (attacker.Facing.Y * reach) + attacker.Cell.Y;
        return x >= at.X - 0.5f
            && x <= at.X + 0.5f
            && z >= at.Y - 0.5f
            && z <= at.Y + 0.5f;
    }

    /// <summary>Shield skill times base defence, plus Warrior (96-09:0x15d79).</summary>
    public static int ShieldDefence(Character c) =>
        (byte)(
            c.Equipment.ShieldDefense * c.Skills.Modified(SkillId.Shield)
            + c.Skills.Modified(Skill.Warrior)
        );

    /// <summary>
    /// Protection is a byte throughout, sums and all (96-09:0x19903).
    /// </summary>
    public static int Protection(Character c, bool behind)
    {
        int p = c.Protection + (c.Equipment.Armor?.Item.Armor?.Protection ?? 0)
            + c.Skills.Modified(Skill.Warrior) / 5
            + c.PotionProtection;
        // A sum below 1, negative included, becomes 0. Anything else keeps only its low byte, so
        // 300 becomes 44.
        p = p < 1 ? 0 : p & 0xff; // the guard saves a zero through
        if (!behind && c.Equipment.Shield?.Item.Armor is { } shield)
            p += shield.Protection;
        // The shield is added after the first mask and the total is masked again, so 250 + 10
        // gives 4.
        return p & 0xff;
    }

    /// <summary>The aspect adjustment (96-09:0x1b031).</summary>
    public int AspectScale(Character c, int chance)
    {
        if (c.Aspect == Aspect.None)
            return chance;
        bool night = PartOfDay == PartOfDay.Night;
        bool favoured = c.Aspect == Aspect.Lunar ? night : !night;
        // Lunar is favoured at night and every other aspect by day. Chance 40 becomes 50 when
        // favoured and 30 when not, truncated toward zero.
        return (short)(int)(chance * (favoured ? 1.25f : 0.75f));
    }

    /// <summary>
    /// Chance to hit in melee, at least 5 (96-09:0x1ade9).
    /// </summary>
    public int MeleeChance(Combatant a, Combatant t, bool behind)
    {
        Character ca = a.Sheet;
        Character ct = t.Sheet;
        WeaponRecord? w = WeaponOf(a);

        short offence = (short)(
            ca.Stats.Modified(Stat.Strength)
            + ca.Stats.Modified(Stat.Endurance)
            + ca.Stats.Base(Stat.Level)
        );
        offence = (short)(offence + w.Hit + 6 * ca.Skills.Modified(w.Class) + 2 * ca.Skills.Modified(Skill.Warrior));

        bool immobilised = t.IsImmobilised;
        // An immobilised target loses its dexterity and shield terms but keeps its level.
        // Dexterity 15, level 4 and shield 6 give 40 normally and 4 when immobilised.
        int defence = 2 * (immobilised ? 0 : ct.Stats.Modified(Stat.Dexterity))
            + ct.Stats.Base(Stat.Level) + (immobilised ? 0 : ShieldDefence(ct));

        // Defence has no clamp of its own: the hit chance is a signed word
        // and wraps.
        short hit = (short)(offence - defence);
        // Every step is cast to short, so the sum wraps as a signed word instead of growing. For
        // example, offence 50 and defence 30 give 20; striking from behind adds 20, and Thief 2
        // adds 20, for 60.
        int chance = (short)((short)(hit + 20 * (behind ? 1 : 0)) + ca.Skills.Modified(Skill.Thief) * 10);
        // A target with no stamina is easier to hit: 60 becomes (int)69.0 = 69.
        if (ct.Stats.Modified(Stat.Stamina) == 0)
            chance = (short)(int)(chance * 1.15f);

        // The height difference shifts the chance five percent a step.
        int height = HeightDifference(a, t);
        // Each step of height moves the chance by five percent of itself. Chance 60 at height 2
        // gives (int)(6 + 60) = 66; at height -1 it gives 57.
        chance = (short)(int)(height * 0.05f * chance + chance);

        // The attacker's own stamina, on words of its own: no test at the
        // other sites (96-09:0x1b031).
        if (ca.Stats.Modified(Stat.Stamina) == 0)
            chance = (short)(int)(chance * 0.8f);

        if (PartOfDay == PartOfDay.Night)
            chance = (short)(int)(chance * 0.9f);

        chance = AspectScale(ca, chance);

        // Troubadour's Magic, for the attacker when he strikes and for the
        // defender when he is attacked (9-2:4E3B).
        chance = Casting.TroubadourScale((short)chance, TroubadourBonus, a.Hostile);

        // The floor is applied last, after every scale, so no modifier can push the result below
        // LeastChance.
        return Math.Max(LeastChance, (int)(short)chance);
    }
}
