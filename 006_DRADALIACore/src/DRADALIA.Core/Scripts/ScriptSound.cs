/*
 * Four script sounds, with Table at zero.
 */
namespace DRADALIA.Core.Scripts;

public enum ScriptSound
{
    Table,
    GoldGained,
    GoldPaid,
    Experience,
}
