using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>
/// The floating combatant numbers — damage and heals shown over a body. At most
/// <see cref="Pool"/> are shown at once; each is removed after <see cref="LifeTicks"/> ticks.
/// Amounts are kept as a byte, so larger amounts wrap.
/// </summary>
public sealed class CombatNumbers
{
    /// <summary>The most numbers shown at once.</summary>
    public const int Pool = 16;

    /// <summary>Ticks until a number is removed.</summary>
    public const int LifeTicks = 120;

    /// <summary>The texture for each digit, by value (0..9).</summary>
    public static readonly IReadOnlyList<int> DigitTextures =
        [22, 17, 21, 20, 15, 14, 19, 18, 13, 16];

    /// <summary>The numbers shown, oldest first.</summary>
    public IReadOnlyList<CombatNumber> Shown => _shown;
    private readonly List<CombatNumber> _shown = new();

    /// <summary>Receives a cue when a number is shown or removed.</summary>
    internal Action<CombatCue>? Cue { get; set; }

    /// <summary>
    /// Shows <paramref name="amount"/> over <paramref name="over"/>. A zero amount (after the
    /// byte wrap) shows nothing; when the pool is full the oldest number is removed first.
    /// </summary>
    public void Add(Combatant over, int amount, bool healing)
    {
        // The byte cast wraps the amount: 300 shows as 44, -1 as 255, and 256 becomes 0 and shows
        // nothing.
        amount = (byte)amount;
        if (amount == 0) return;

        // The oldest number is evicted with its NumberGone cue before the new one is added, so
        // Shown never exceeds Pool.
        if (_shown.Count == Pool)
        {
            Cue?.Invoke(new NumberGone(_shown[0]));
            _shown.RemoveAt(0);
        }

        var body = over.Body;
        var at = body.Sphere.Position;
        // Lifted to the top of the combatant's look; heals a little higher.
        at.Y += -body.ScaledRadius + over.Look.Height * over.Look.Scale + (healing ? 0.5f : 0);
        var number = new CombatNumber(over.Slot, at, amount, healing);
        _shown.Add(number);
        Cue?.Invoke(new NumberShown(number));
    }

    /// <summary>
    /// Ages every shown number one tick and removes those that reached <see cref="LifeTicks"/>.
    /// </summary>
    public void Tick()
    {
        // Each number is aged in place; it is removed on the 120th Tick after it was added.
        foreach (var number in _shown) number.Ticks++;
        RemoveWhere(n => n.Ticks >= LifeTicks);
    }

    /// <summary>Removes every number of a slot.</summary>
    public void Remove(int slot) => RemoveWhere(n => n.Slot == slot);

    private void RemoveWhere(Predicate<CombatNumber> gone)
    {
        // The index advances only when the item is kept, because RemoveAt shifts the next item
        // into i.
        for (var i = 0; i < _shown.Count; )
        {
            if (!gone(_shown[i])) { i++; continue; }
            var number = _shown[i];
            _shown.RemoveAt(i);
            // The cue fires after the removal, so handlers see Shown without the number.
            Cue?.Invoke(new NumberGone(number));
        }
    }
}
