/*
 * Three container looks: Closed at zero, then Opened and Destroyed.
 */
namespace DRADALIA.Core.MapObjects;

public enum ContainerLook
{
    Closed,
    Opened,
    Destroyed,
}
