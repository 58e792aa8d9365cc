/*
 * Tracks which battlefield slots one combatant's attack or spell may target, which of them are
 * selected, and a cursor over them. Rebuild, RebuildAttack and RebuildSpell clear the roster, ask
 * Battle for candidates, select up to Most of them, and for single-target rosters put the cursor
 * back on the last target or the previous cursor. BeginAttack and BeginSpell also build a visiting
 * order, grouped and sorted by angle around the combatant, which MoveCursor and StepSpellOne walk
 * with wrap-around. The flag arrays, their counters, Cursor and Place are shared state that every
 * one of these paths rewrites.
 */
using System.Numerics;
using DRADALIA.Core.Magic;

namespace DRADALIA.Core.Combat;

/// <summary>The battlefield targets open to one combatant's command, with the cursor over them.</summary>
public sealed class TargetSet
{
    /// <summary>Both sides' slots.</summary>
    private const int SlotCount = 14;

    /// <summary>
    /// The Find methods add one to Candidates for each slot they mark without looking at the old
    /// flag, so they are only run on a freshly cleared roster.
    /// </summary>
    private readonly bool[] _candidate = new bool[SlotCount];
    /// <summary>
    /// Every path that sets an entry keeps Selected at or below Most, and only candidate slots are
    /// selected.
    /// </summary>
    private readonly bool[] _selected = new bool[SlotCount];
    /// <summary>
    /// Filled only by OrderByAngle when there are two or more candidates; with it empty, MoveCursor
    /// does nothing.
    /// </summary>
    private readonly List<int> _order = new();

    /// <summary>True for a spell roster, false for an attack roster.</summary>
    public bool Spells { get; }

    public bool IsCandidate(int slot) => _candidate[slot];

    public bool IsSelected(int slot) => _selected[slot];

    public int Candidates { get; private set; }
    public int Selected { get; private set; }
    /// <summary>
    /// The cap on selections: one for attacks, the spell's target count for spells, and raised by
    /// Mark as needed.
    /// </summary>
    public int Most { get; private set; }
    public int Cursor { get; private set; }
    /// <summary>
    /// The index of Cursor within Order, kept in step by SetCursorTo, MoveCursor and OrderByAngle.
    /// </summary>
    public int Place { get; private set; }

    /// <summary>Slots in the order the cursor visits them.</summary>
    public IReadOnlyList<int> Order => _order;

    /// <summary>The selected slots, in slot order.</summary>
    public IEnumerable<int> SelectedSlots => Enumerable.Range(0, SlotCount).Where(i => _selected[i]);

    public TargetSet(bool spells)
    {
        Spells = spells;
    }

    public void Clear()
    {
        System.Array.Clear(_candidate);
        System.Array.Clear(_selected);
        _order.Clear();
        // Cursor is reset here too, which is why the rebuild paths save it in old before calling
        // Clear.
        Candidates = Selected = Most = Cursor = Place = 0;
    }

    /// <summary>
    /// Keeps the candidates, Most and the cursor, so selections can be made again over the same
    /// roster.
    /// </summary>
    public void ClearSelection()
    {
        System.Array.Clear(_selected);
        Selected = 0;
    }

    /// <summary>Marks one slot as a candidate, and selects it if asked.</summary>
    internal void Mark(int slot, bool selected)
    {
        // A slot is counted once however often it is marked.
        if (!_candidate[slot]) Candidates++;
        _candidate[slot] = true;

        // Makes room for this selection: with Selected 2 and Most 2, marking a slot as selected
        // raises Most to 3, so the Select below can succeed. Most never drops here.
        Most = int.Max(Most, Selected + (selected ? 1 : 0));

        if (selected) Select(slot);
    }

    internal void ClearCandidates()
    {
        System.Array.Clear(_candidate);
        Candidates = 0;
    }

    public bool Select(int slot)
    {
        // Refuses when the cap is reached, the slot is not a candidate, or it is already selected,
        // so Selected never double-counts.
        if (Selected >= Most || !_candidate[slot] || _selected[slot]) return false;

        // The first selection in an empty roster takes the cursor.
        if (Selected == 0) Cursor = slot;

        _selected[slot] = true;
        Selected++;
        return true;
    }

    public bool Deselect(int slot)
    {
        // The cursor is left where it is; callers that move it set Cursor themselves.
        if (!_selected[slot]) return false;

        _selected[slot] = false;
        Selected--;
        return true;
    }

    private void SelectAll()
    {
        if (Candidates == 0) return;

        // Scans in slot order and leaves the cursor on the last slot taken: candidates 3, 5 and 9
        // with Most 2 select 3 and 5, with Cursor 5. Every caller runs this straight after Clear
        // and a Find, so no slot starts selected.
        for (int slot = 0; slot < SlotCount && Selected < Most; slot++)
        {
            if (!_candidate[slot]) continue;

            _selected[slot] = true;
            Cursor = slot;
            Selected++;
        }
    }

    private void FindAttackTargets(Battle battle, Combatant combatant,
        CombatAction action)
    {
        // Slots at or beyond InPlay never become candidates.
        for (int slot = 0; slot < battle.InPlay; slot++)
        {
            Combatant target = battle.Slots[slot];
            if (target == null || !battle.CanAttack(combatant, target, action)) continue;

            _candidate[slot] = true;
            Candidates++;
        }

        Most = 1;
    }

    private void FindSpellTargets(Battle battle, Combatant combatant,
        SpellSource source, Vector2 from, Vector2 centre)
    {
        for (int slot = 0; slot < battle.InPlay; slot++)
        {
            Combatant target = battle.Slots[slot];
            if (target == null) continue;

            if (!battle.CanCast(combatant, source, target, from, centre)) continue;

            _candidate[slot] = true;
            Candidates++;
        }

        // A spell whose target count equals InPlay takes every candidate: with InPlay 8, a count
        // of 8 and 5 candidates, Most becomes 5.
        Most = battle.SpellTargetCount(combatant, source);
        if (Most == battle.InPlay) Most = Candidates;
    }

    /// <summary>Rebuilds the roster for the combatant's current action or spell.</summary>
    public void Rebuild(Battle battle, Combatant combatant)
    {
        if (Spells)
        {
            // The caster's own cell is the cast position, and a combatant with no spell gets a
            // null source and so an empty roster.
            RebuildSpell(battle, combatant,
                combatant.Spell.IsNone ? null : combatant.CurrentSpell(battle),
                combatant.Cell, battle.AimCentre(combatant));
            return;
        }

        RebuildAttack(battle, combatant, combatant.Action);
    }

    /// <summary>An attack roster for a planned action, keeping the cursor where it can.</summary>
    internal void RebuildAttack(Battle battle, Combatant combatant, CombatAction action)
    {
        int old = Cursor;

        Clear();
        // With no planned action and no healing the roster stays empty.
        if (action == CombatAction.None && !combatant.Healing) return;

        FindAttackTargets(battle, combatant, action);
        SelectAll();
        RestoreCursor(combatant, old);
    }

    /// <summary>A spell roster for a given cast position and aim, keeping the cursor where it can.</summary>
    internal void RebuildSpell(Battle battle, Combatant combatant,
        SpellSource source, Vector2 from, Vector2 centre)
    {
        int old = Cursor;

        Clear();
        if (source is null) return;

        FindSpellTargets(battle, combatant, source, from, centre);
        SelectAll();
        RestoreCursor(combatant, old);
    }

    /// <summary>Takes over another roster's cursor.</summary>
    internal void TakeCursor(TargetSet other) => Cursor = other.Cursor;

    private void RestoreCursor(Combatant combatant, int old)
    {
        // Only single-target rosters move the cursor, trying the combatant's last target first and
        // then the cursor from before the rebuild; wider rosters keep where SelectAll left it.
        if (Most < 2 && !SetCursorIfCandidate(combatant.LastTarget))
            SetCursorIfCandidate(old);
    }

    private bool SetCursorIfCandidate(int slot)
    {
        if (slot < 0 || slot >= SlotCount || !_candidate[slot]) return false;
        if (slot == Cursor) return true;

        // Freeing the one selection that Most allows is what lets Select take the new slot.
        Deselect(Cursor);
        Cursor = slot;
        Select(slot);
        return true;
    }

    private bool SetCursorTo(int slot)
    {
        if (slot < 0 || slot >= SlotCount || !_candidate[slot]) return false;
        // Unlike SetCursorIfCandidate, an already selected slot leaves Cursor and Place untouched.
        if (_selected[slot]) return true;

        Deselect(Cursor);

        int index = _order.IndexOf(slot);
        // A slot missing from Order puts Place at its start.
        Place = index < 0 ? 0 : index;
        Cursor = slot;
        Select(slot);
        return true;
    }

    /// <summary>
    /// Starts choosing an attack target, with the candidates in angular order
    /// around the attacker.
    /// </summary>
    public bool BeginAttack(Battle battle, Combatant combatant)
    {
        int old = Cursor;

        Clear();
        FindAttackTargets(battle, combatant, combatant.Action);

        // No candidates leaves an empty roster and reports failure.
        if (Candidates == 0) return false;

        OrderByAngle(battle, combatant);

        if (!SetCursorTo(combatant.LastTarget))
            SetCursorTo(old);

        return true;
    }

    /// <summary>
    /// Starts choosing spell targets: one at a time in angular order, or as many
    /// as the spell takes.
    /// </summary>
    public bool BeginSpell(Battle battle, Combatant combatant)
    {
        Clear();

        SpellSource spell = combatant.CurrentSpell(battle);
        if (spell is null) return false;

        FindSpellTargets(battle, combatant, spell, combatant.Cell, battle.AimCentre(combatant));

        if (Candidates == 0) return false;

        // Single-target spells get the angular order and cursor; when fewer candidates exist than
        // the spell takes, all are selected; otherwise the nearest Most are chosen.
        if (battle.SpellTargetCount(combatant) < 2)
        {
            OrderByAngle(battle, combatant);
            SetCursorTo(combatant.LastTarget);
        }
        else if (Candidates < Most)
        {
            SelectAll();
        }
        else
        {
            SelectNearest(battle, combatant);
        }

        return true;
    }

    /// <summary>Selects as many candidates nearest the caster as the spell allows.</summary>
    private void SelectNearest(Battle battle, Combatant combatant)
    {
        // Distances are measured on the ground plane, X and Z only.
        Vector2 from = new(combatant.Body.Sphere.Position.X, combatant.Body.Sphere.Position.Z);
        List<(float Distance, int Slot)> nearest = [];

        for (int slot = 0; slot < SlotCount; slot++)
        {
            if (!_candidate[slot] || battle.Slots[slot] is not { } target) continue;

            nearest.Add((Vector2.Distance(from,
                new Vector2(target.Body.Sphere.Position.X, target.Body.Sphere.Position.Z)), slot));
        }

        // Each pass swaps any later entry not farther than position i into it, leaving the list
        // sorted nearest first.
        for (int i = 0; i < nearest.Count; i++)
            for (int j = i; j < nearest.Count; j++)
                if (nearest[j].Distance <= nearest[i].Distance)
                    (nearest[i], nearest[j]) = (nearest[j], nearest[i]);

        // Take stops at Most, so Selected ends at most Most; Cursor is not moved here.
        foreach ((_, int slot) in nearest.Take(Most))
        {
            _selected[slot] = true;
            Selected++;
        }
    }

    /// <summary>Moves the cursor while a single-target spell has more than one candidate.</summary>
    public bool StepSpellOne(Battle battle, Combatant combatant, int by)
    {
        // Only a single-target spell with at least two candidates has a cursor to move.
        if (battle.SpellTargetCount(combatant) >= 2 || Candidates < 2) return false;

        MoveCursor(by);
        return true;
    }

    /// <summary>Steps the cursor through the order, wrapping at either end.</summary>
    public void MoveCursor(int by)
    {
        // A lone candidate or an empty order leaves the cursor and selection as they are.
        if (Candidates == 1 || _order.Count == 0) return;

        Deselect(Cursor);

        int place = Place + by;

        // Overshooting either end jumps to the other end, whatever the step: with 3 candidates, +1
        // from place 2 gives 0 and -1 from place 0 gives 2.
        if (place < 0) place = Candidates - 1;
        else if (place >= Candidates) place = 0;

        // The index is clamped to the order's last entry so it stays inside Order.
        Cursor = _order[int.Min(place, _order.Count - 1)];

        Select(Cursor);
        Place = place;
    }

    private void OrderByAngle(Battle battle, Combatant combatant)
    {
        // A lone candidate is simply selected and no order is built.
        if (Candidates < 2)
        {
            SelectAll();
            return;
        }

        Vector2 position = Flat(combatant.Body.Sphere.Position);
        // Angles are measured around the combatant from the direction toward this anchor point,
        // which is its position minus Body.Heading.
        Vector2 heading = position - combatant.Body.Heading;

        List<(float Angle, int Slot)>[] groups = new List<(float, int)>[4];
        for (int i = 0; i < 4; i++)
            groups[i] = [];

        // The combatant's own slot joins group 0 with key 0, so the descending sort puts it after
        // the other group-0 slots.
        if (_candidate[combatant.Slot])
            groups[0].Add((0, combatant.Slot));

        for (int slot = 0; slot < SlotCount; slot++)
        {
            if (!_candidate[slot] || slot == combatant.Slot
                || battle.Slots[slot] is not { } target) continue;

            Vector2 other = Flat(target.Body.Sphere.Position);

            float cosine = Cosine(position, heading, other);
            float sine = SignedSine(position, heading, other);

            // Bit one is set when the cosine is not positive and bit two when the sine is not
            // positive; the sort key is the sine's size.
            int group = (cosine <= 0 ? 1 : 0) | (sine <= 0 ? 2 : 0);

            groups[group].Add((sine > 0 ? sine : -sine, slot));
        }

        _order.Clear();

        // Groups are emitted in the order 0, 2, 3, 1.
        foreach (int group in new[] { 0, 2, 3, 1 })
        {
            List<(float Angle, int Slot)> bucket = groups[group];

            // Groups 0 and 1 sort by the size of the sine from largest to smallest, groups 2 and 3
            // from smallest to largest.
            for (int i = 0; i < bucket.Count; i++)
                for (int j = i; j < bucket.Count; j++)

                    if (group < 2 ? !(bucket[j].Angle < bucket[i].Angle)
                                  : !(bucket[i].Angle < bucket[j].Angle))
                        (bucket[i], bucket[j]) = (bucket[j], bucket[i]);

            _order.AddRange(bucket.Select(e => e.Slot));
        }

        // Frees any selection at the old cursor before the first slot in the order takes it, with
        // Place 0.
        Deselect(Cursor);

        Place = 0;
        Cursor = _order[0];

        Select(Cursor);
    }

    private static float Cosine(Vector2 position, Vector2 anchor, Vector2 target)
    {
        Vector2 a = Unit(anchor - position);
        Vector2 b = Unit(target - position);

        float chord = Vector2.Distance(a, b);
        // For unit vectors the squared chord is 2 - 2cos, so perpendicular vectors with chord √2
        // give 0 and opposite ones with chord 2 give -1.
        return (2 - chord * chord) * 0.5f;
    }

    /// <summary>
    /// The sine of the angle between anchor and target around the position,
    /// signed by the side the target lies on.
    /// </summary>
    private static float SignedSine(Vector2 position, Vector2 anchor, Vector2 target)
    {
        Vector2 a = Unit(anchor - position);
        Vector2 b = Unit(target - position);

        float chord = Vector2.Distance(a, b);
        float cosine = (2 - chord * chord) * 0.5f;

        float inside = 1 - cosine * cosine;

        // Rounding can make 1 - cos² slightly negative, so its size is used before the square
        // root.
        if (inside <= 0) inside = -inside;

        float sine = MathF.Sqrt(inside);

        Vector2 amplified = a * 100;
        Vector2 scaled = b * 100;
        Vector2 rotated = amplified;

        // The sign is found by rotating a both ways by the measured angle and keeping the sign
        // whose result lands nearer b.
        float times = Vector2.Distance(Rotate(rotated, sine, cosine), scaled);
        float other = Vector2.Distance(Rotate(rotated, -sine, cosine), scaled);

        return times < other ? sine : -sine;
    }

    /// <summary>
    /// A zero vector divides by the tiny floor and stays zero instead of becoming NaN.
    /// </summary>
    private static Vector2 Unit(Vector2 v) => v / MathF.Max(v.Length(), 0.000001f);

    internal static Vector2 Flat(Vector3 v) => new(v.X, v.Z);

    /// <summary>
    /// With s = sin θ and c = cos θ this rotates by θ in the direction that takes the x axis toward
    /// negative y.
    /// </summary>
    internal static Vector2 Rotate(Vector2 v, float s, float c)
        => new(c * v.X + s * v.Y, c * v.Y - s * v.X);
}
