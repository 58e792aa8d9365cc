/*
 * Twelve skills in alphabetical order, from Alchemist at zero to Wizard at eleven.
 */
namespace DRADALIA.Core.Characters;

public enum Skill
{
    Alchemist,
    Diplomat,
    Healer,
    Loremaster,
    Mechanic,
    Merchant,
    Ranger,
    Stealth,
    Thief,
    Troubadour,
    Warrior,
    Wizard,
}
