/*
 * Lets combat hand a CombatCue to its host through one Cue method.
 */
namespace DRADALIA.Core.Combat;

public interface ICombatHost
{
    void Cue(CombatCue cue);
}
