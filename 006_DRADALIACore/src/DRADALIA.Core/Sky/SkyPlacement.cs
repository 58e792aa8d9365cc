/*
 * Two sky placements, with Original at zero and Projected as the other.
 */
namespace DRADALIA.Core.Sky;

public enum SkyPlacement
{
    Original,
    Projected,
}
