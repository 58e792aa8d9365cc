/*
 * Combat actions stored in a byte; None is zero and MeleeOrRanged is the last of five.
 */
namespace DRADALIA.Core.Combat;

public enum CombatAction : byte
{
    None,
    Melee,
    Ranged,
    Flask,
    MeleeOrRanged,
}
