/*
 * Six combat menu choices, with LayOnHands at zero.
 */
namespace DRADALIA.Core.Ui;

public enum CombatMenuChoice
{
    LayOnHands,
    HealWithHerbs,
    Perform,
    Spell,
    Potion,
    ItemSpell,
}
