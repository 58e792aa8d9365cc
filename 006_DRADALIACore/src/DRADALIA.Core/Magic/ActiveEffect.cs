using System.Collections.Generic;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary>One effect still at work on somebody. A timer of `Never` never wears out. `Power` is kept
/// as a byte and `Margin` as a signed byte.</summary>
public sealed class ActiveEffect
{
    /// <summary>
    /// Timers are plain uints, so only this all-ones value means lasting forever; anything below it
    /// counts down.
    /// </summary>
    public const uint Never = 0xFFFF_FFFF;

    internal ActiveEffect(RecordId source, IReadOnlyList<Effect> effects, int power, MagicSchool school, int margin, uint timer, bool worn = false)
    {
        Source = source;
        Effects = effects;
        // Values outside 0..255 wrap, so a power of 300 is stored as 44.
        Power = (byte)power;
        School = school;
        // Wraps outside -128..127, so 200 is stored as -56. The internal setter takes a full int
        // afterwards.
        Margin = (sbyte)margin;
        Timer = timer;
        Worn = worn;
        // There is one slot per effect, matched by index to Effects, and each starts at zero.
        Amounts = new int[effects.Count];
    }

    /// <summary>The spell or the potion.</summary>
    public RecordId Source { get; }
    public IReadOnlyList<Effect> Effects { get; }
    public int Power { get; }
    public MagicSchool School { get; }

    /// <summary>How well the caster beat the saving throw (+) or failed it (−).</summary>
    public int Margin { get; internal set; }

    /// <summary>Whether this one hurts.</summary>
    public bool Harmful { get; internal set; }

    /// <summary>What is left of the timer. 0 is used up, `Never` forever.</summary>
    public uint Timer { get; internal set; }

    /// <summary>Worn as a magic item's spell power rather than cast or drunk.</summary>
    public bool Worn { get; }

    /// <summary>What the body wears while this lasts.</summary>
    public IEffectVisual Visual { get; internal set; }

    /// <summary>Whether the source is an item rather than a spell.</summary>
    public bool IsPotion => Source.Type == "item";

    /// <summary>How much each effect is currently doing, in its own type's unit.</summary>
    internal int[] Amounts { get; }

    /// <summary>Which stat a stat drain last took from; how much it took is in <see cref="Amounts"/>.</summary>
    internal int DrainedStat { get; set; }

    /// <summary>Move a timer towards expiry. True when the timer was already used up; `Never` does not
    /// age. With no `unit` the timer loses `round`, otherwise `unit` times `amount`; both stop at 0.</summary>
    internal bool Age(uint unit, int amount, int round)
    {
        if (Timer == Never)
        {
            return false;
        }

        // An effect that reaches 0 during a call still returns false. It only reports expiry on
        // the next call.
        if (Timer == 0)
        {
            return true;
        }

        if (unit == 0)
        {
            // For example, a timer of 5 aged by a round of 8 stops at 0 rather than wrapping.
            Timer = Timer <= (uint)round ? 0 : Timer - (uint)round;
        }
        else
        {
            // The product is taken in 64 bits, so a large unit times an amount cannot wrap. Any
            // reduction at or above the timer clamps it to 0.
            var reduction = (ulong)unit * (uint)amount;
            Timer = reduction < Timer ? Timer - (uint)reduction : 0;
        }
        return false;
    }

    public override string ToString() => $"{Source} power {Power} margin {Margin} timer {Timer}";
}
