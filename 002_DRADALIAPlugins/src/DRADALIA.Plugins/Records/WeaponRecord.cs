/*
 * Immutable weapon definition holding name, icon, price, class, combat stats, damage element and
 * bonuses, with optional traits, model and sounds.
 */
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// The last four parameters default to null or false, so callers may leave them out.
/// </summary>
public sealed record WeaponRecord(
    RecordId Id,
    string Name,
    RecordId Icon,
    int Price,
    WeaponClass Class,
    int RequiredStrength,
    int Hit,
    int Damage,
    int Range,
    int Animation,
    int ExpModifier,
    Element DamageType,
    GearBonuses Bonuses,
    ItemTraits? Traits = null,
    bool Fixed = false,
    RecordId? Model = null,
    IReadOnlyList<RecordId>? Sounds = null
);
