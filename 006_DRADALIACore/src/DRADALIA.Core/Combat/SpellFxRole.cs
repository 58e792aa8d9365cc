/*
 * Seven roles for a spell effect, with Caster as the zero default.
 */
namespace DRADALIA.Core.Combat;

public enum SpellFxRole
{
    Caster,
    Target,
    Potion,
    Refused,
    Resisted,
    Aura,
    PotionAura,
}
