/*
 * Twelve single-bit combatant flags packed in a ushort at bits zero through eleven. None is all
 * clear, and any mix of flags can be set together.
 */
namespace DRADALIA.Core.Combat;

[Flags]
public enum CombatantFlags : ushort
{
    None          = 0,
    Acted         = 1 << 0,
    Active        = 1 << 1,
    Performing    = 1 << 2,
    Moved         = 1 << 3,
    Hostile       = 1 << 4,
    FromEnemyList = 1 << 5,
    Gone          = 1 << 6,
    Engaged       = 1 << 7,
    LayOnHands    = 1 << 8,
    HealWithHerbs = 1 << 9,
    Newcomer      = 1 << 10,
    LoudSteps     = 1 << 11,
}
