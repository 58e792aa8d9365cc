/*
 * Draws the turn order for a round from the living, present combatants in play. Build counts
 * active, party and foe combatants into the battle, then marks each active combatant in up to
 * three of four layers by its turns per round. Each layer is emitted in random order, the zero
 * layer first, so a three-turn combatant appears once in each of layers one to three. Current
 * reads the slot at index Now.
 */
using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The order the combatants act in within a round, drawn at random and
/// weighted by how many turns each one gets.
/// </summary>
public sealed class TurnOrder
{
    private readonly List<int> _turns = new();

    public IReadOnlyList<int> Turns => _turns;

    /// <summary>
    /// Index into Turns of the acting combatant; Build resets it to 0.
    /// </summary>
    public int Now { get; internal set; }

    /// <summary>
    /// Picks the higher count in the middle Dexterity bands and gives zero-turn combatants a place
    /// in the first layer.
    /// </summary>
    public bool Toggle { get; internal set; }

    /// <summary>
    /// One, two or three turns a round by Dexterity; in the bands between, the
    /// toggle picks the higher count.
    /// </summary>
    public static int TurnsPerRound(int dexterity, bool toggle) => dexterity switch
    {
        <= 0 => 0,
        < 18 => 1,
        <= 24 => toggle ? 2 : 1,
        <= 29 => 2,
        <= 34 => toggle ? 3 : 2,
        _ => 3,
    };

    public void Build(Battle battle, IRandom random)
    {
        int inPlay = battle.InPlay;

        bool[] zero = new bool[inPlay];
        bool[] one = new bool[inPlay];
        bool[] two = new bool[inPlay];
        bool[] three = new bool[inPlay];

        int active = 0;
        int party = 0;
        int foe = 0;

        for (int slot = 0; slot < inPlay; slot++)
        {
            Combatant combatant = battle.Slots[slot];

            // Dead or gone combatants are neither counted nor given turns.
            if (combatant is null || combatant.Sheet.IsDead
                || combatant.Flags.HasFlag(CombatantFlags.Gone)) continue;

            active++;

            // Slots below PartySize are the party's, the rest foes.
            if (slot < battle.PartySize) party++;
            else foe++;

            // Inactive combatants still count toward the totals but get no turn.
            if (!combatant.Active) continue;

            switch (TurnsPerRound(combatant.Sheet.Stats.Base(Characters.Stat.Dexterity), Toggle))
            {
                // A count of 0 gives one turn only when Toggle is set; a count of 1 uses only the
                // last layer, 2 the last two, and 3 the last three.
                case 0: zero[slot] = Toggle; break;
                case 1: three[slot] = true; break;
                case 2: two[slot] = three[slot] = true; break;
                default: one[slot] = two[slot] = three[slot] = true; break;
            }
        }

        battle.ActiveCounts = (active, party, foe);

        _turns.Clear();

        foreach (bool[] layer in new[] { zero, one, two, three })
        {
            int remaining = layer.Count(t => t);

            while (remaining > 0)
            {
                // Draws slot numbers until every marked slot in the layer is taken, clearing each
                // one so it is added only once.
                int candidate = random.Range(0, inPlay - 1);

                if (!layer[candidate]) continue;

                _turns.Add(candidate);
                layer[candidate] = false;
                remaining--;
            }
        }

        Now = 0;
    }

    /// <summary>
    /// Returns null once Now runs past the built list.
    /// </summary>
    public Combatant Current(Battle battle)
        => Now < _turns.Count ? battle.Slots[_turns[Now]] : null;
}
