/*
 * Two control devices, with Keyboard as the zero default and Controller as the other.
 */
namespace DRADALIA.Core.Controls;

public enum ControlDevice
{
    Keyboard,
    Controller,
}
