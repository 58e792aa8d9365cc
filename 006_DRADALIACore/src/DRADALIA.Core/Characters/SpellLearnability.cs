/*
 * Three answers to whether a spell can be learned; Learnable is zero.
 */
namespace DRADALIA.Core.Characters;

public enum SpellLearnability
{
    Learnable,
    WizardTooLow,
    WrongSchool,
}
