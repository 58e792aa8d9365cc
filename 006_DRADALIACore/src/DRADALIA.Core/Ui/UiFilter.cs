/*
 * Three UI filters: Pixels at zero, then VideoOut and Smooth.
 */
namespace DRADALIA.Core.Ui;

public enum UiFilter
{
    Pixels,
    VideoOut,
    Smooth,
}
