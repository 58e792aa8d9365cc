/*
 * Three fall rescues: SetDown at zero, then Breadcrumb and Lifted.
 */
namespace DRADALIA.Core.Trek;

public enum FallRescue
{
    SetDown,
    Breadcrumb,
    Lifted,
}
