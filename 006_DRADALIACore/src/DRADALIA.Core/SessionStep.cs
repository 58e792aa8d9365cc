/*
 * Thirteen session step results, with Held at zero and MenuClosed last.
 */
namespace DRADALIA.Core;

public enum SessionStep
{
    Held,
    Cinematic,
    Credits,
    Title,
    CutScene,
    CutSceneOver,
    Trek,
    Frozen,
    CutSceneCued,
    BattleCued,
    Combat,
    CombatOver,
    MenuClosed,
}
