/*
 * Spell source kinds stored in a byte; None is zero, followed by five kinds.
 */
namespace DRADALIA.Core.Combat;

public enum SpellSourceKind : byte
{
    None,
    Known,
    Armor,
    Shield,
    Weapon,
    Gear,
}
