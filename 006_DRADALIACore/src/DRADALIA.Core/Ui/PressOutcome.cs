/*
 * Four press outcomes, with Ignored as the zero default.
 */
namespace DRADALIA.Core.Ui;

public enum PressOutcome
{
    Ignored,
    Taken,
    MenuOpened,
    Used,
}
