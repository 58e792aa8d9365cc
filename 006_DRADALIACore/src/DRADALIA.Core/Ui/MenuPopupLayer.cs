/*
 * Four menu popup layers, from Message at zero through Details.
 */
namespace DRADALIA.Core.Ui;

public enum MenuPopupLayer
{
    Message,
    Help,
    Choice,
    Details,
}
