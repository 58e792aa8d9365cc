/*
 * Sixteen menu actions with None at zero; Details and Appraise each have a matching Release
 * action.
 */
namespace DRADALIA.Core.Ui;

public enum MenuAction
{
    None,
    Up,
    Down,
    Left,
    Right,
    Accept,
    Back,
    Start,
    Details,
    DetailsRelease,
    Appraise,
    AppraiseRelease,
    MemberLeft,
    MemberRight,
    TabPrevious,
    TabNext,
}
