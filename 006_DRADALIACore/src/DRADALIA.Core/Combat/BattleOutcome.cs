/*
 * Seven battle outcomes; None is the zero default and the rest name endings.
 */
namespace DRADALIA.Core.Combat;

public enum BattleOutcome
{
    None,
    Won,
    Lost,
    Spared,
    Fled,
    Vanished,
    Merged,
}
