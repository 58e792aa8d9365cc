/*
 * Six portrait states stored in a byte, with Waiting at zero.
 */
namespace DRADALIA.Core.Ui;

public enum PortraitState : byte
{
    Waiting,
    Gone,
    Party,
    Enemy,
    Fallen,
    Placeholder,
}
