/*
 * Positional records describing what an item grants: GearBonuses bundles an Aspect, defaulting to
 * None, with optional stat, skill, spell, enchantment and resistance bonuses that stay null when
 * absent.
 */
namespace DRADALIA.Plugins.Records;

// --- Gear ------------------------------------------------------------------

public sealed record GearBonuses(
    Aspect Aspect = Aspect.None,
    StatBonus? Stat = null,
    SkillBonus? Skill = null,
    ItemSpell? Spell = null,
    ItemEnchantment? Enchantment = null,
    Resistance? Resistance = null
);

public sealed record StatBonus(
    RecordId Stat,
    int      Amount
);

public sealed record SkillBonus(
    RecordId Skill,
    int      Amount
);

public sealed record ItemSpell(
    RecordId Spell,
    int      Level,
    int      Charges
);

/// <summary>
/// Unlike ItemSpell, this carries no Charges value.
/// </summary>
public sealed record ItemEnchantment(
    RecordId Spell,
    int      Level
);

/// <summary>
/// Both flags default to false, so new ItemTraits() sets neither.
/// </summary>
public sealed record ItemTraits(
    bool OwnSlot  = false,
    bool MustTake = false
);

/// <summary>
/// Key-item flags. Held and Region are record ids; Region is optional.
/// </summary>
public sealed record KeyItemFlags(RecordId Held, RecordId? Region = null);
