/*
 * Six outcomes for a scroll, with Learned as the zero default.
 */
namespace DRADALIA.Core.Characters;

public enum ScrollResult
{
    Learned,
    NotAWizard,
    NoSpell,
    AlreadyKnown,
    NeedsWizard,
    WrongSchool,
}
