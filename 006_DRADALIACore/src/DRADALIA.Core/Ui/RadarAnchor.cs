/*
 * Two radar anchors, with LogBox at zero and Corner as the other.
 */
namespace DRADALIA.Core.Ui;

public enum RadarAnchor
{
    LogBox,
    Corner,
}
