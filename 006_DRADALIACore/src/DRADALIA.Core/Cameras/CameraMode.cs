/*
 * Two camera modes, with Outdoor as the zero default and Interior as the other.
 */
namespace DRADALIA.Core.Cameras;

public enum CameraMode
{
    Outdoor,
    Interior,
}
