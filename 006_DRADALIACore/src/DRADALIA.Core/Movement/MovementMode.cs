/*
 * Two movement modes, with Original at zero and Modern as the other.
 */
namespace DRADALIA.Core.Movement;

public enum MovementMode
{
    Original,
    Modern,
}
