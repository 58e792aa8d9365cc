/*
 * Seven stats by index, from Intelligence at zero to Level at six; Level is listed with the
 * others.
 */
namespace DRADALIA.Core.Characters;

public enum Stat
{
    Intelligence,
    Willpower,
    Dexterity,
    Endurance,
    Strength,
    Stamina,
    Level,
}
