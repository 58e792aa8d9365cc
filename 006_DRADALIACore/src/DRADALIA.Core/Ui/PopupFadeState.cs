/*
 * Four popup fade states, from Opening at zero through Gone.
 */
namespace DRADALIA.Core.Ui;

public enum PopupFadeState
{
    Opening,
    Open,
    Closing,
    Gone,
}
