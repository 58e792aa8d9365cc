/*
 * Five single-bit flags packed in a byte, so several can be set together; None is all clear.
 */
namespace DRADALIA.Core.Combat;

[Flags]
public enum AiFlags : byte
{
    None      = 0,
    Fleeing   = 1 << 0,
    CheckDue  = 1 << 1,
    Steady    = 1 << 2,
    Plays     = 1 << 3,
    HitLately = 1 << 4,
}
