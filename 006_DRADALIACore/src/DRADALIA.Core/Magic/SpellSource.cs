using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary>Where a casting came from. A spell is learned; a potion and an item's innate one are not,
/// and an item's carries its own level.</summary>
public sealed record SpellSource(SpellRecord Spell, LearnedSpell? Known = null, ItemInstance? Item = null, int ItemLevel = 0)
{
    /// <summary>
    /// A learned spell has no item, so ItemLevel stays 0 and Proc false.
    /// </summary>
    public static SpellSource From(LearnedSpell known) => new(known.Spell, known);

    /// <summary>One of an item's procs.</summary>
    public bool Proc { get; init; }

    /// <summary>
    /// True for any casting with an item, proc or not.
    /// </summary>
    public bool IsItem => Item is not null;
}

/// <summary>What one target took from a casting.</summary>
public sealed record CastOutcome(
    Combatant Target,
    CastResult Result,
    CastRefusal Refusal = CastRefusal.None,
    int Damage = 0,
    int Margin = 0,
    bool CheatedDeath = false);
