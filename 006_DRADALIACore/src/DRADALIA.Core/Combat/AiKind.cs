/*
 * AI kinds stored in a byte: Melee at zero, then Ranged and Caster.
 */
namespace DRADALIA.Core.Combat;

public enum AiKind : byte
{
    Melee,
    Ranged,
    Caster,
}
