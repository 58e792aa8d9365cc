/*
 * Five ways a script can end, with Ended as the zero default.
 */
namespace DRADALIA.Core.Scripts;

public enum ScriptEndKind
{
    Ended,
    Shop,
    Battle,
    Train,
    Camp,
}
