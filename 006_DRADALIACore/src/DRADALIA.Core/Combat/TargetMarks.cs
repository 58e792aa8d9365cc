/*
 * Four target marks as bit flags in a byte: a candidate mark and a selected mark, each for attack
 * and for spell.
 */
namespace DRADALIA.Core.Combat;

[Flags]
public enum TargetMarks : byte
{
    None            = 0,
    AttackCandidate = 1 << 0,
    AttackSelected  = 1 << 1,
    SpellCandidate  = 1 << 2,
    SpellSelected   = 1 << 3,
}
