/*
 * Four trek step results, with Ran at zero.
 */
namespace DRADALIA.Core.Trek;

public enum TrekStep
{
    Ran,
    Frozen,
    CutScene,
    Battle,
}
