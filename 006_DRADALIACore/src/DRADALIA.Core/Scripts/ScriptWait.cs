/*
 * Five things a script can wait on, with Move at zero.
 */
namespace DRADALIA.Core.Scripts;

public enum ScriptWait
{
    Move,
    Animation,
    Timer,
    Camera,
    Player,
}
