/*
 * Five situations as int bit flags, so several can be combined; None is zero.
 */
namespace DRADALIA.Core.Controls;

[Flags]
public enum Situation
{
    None    = 0,
    Trek    = 1 << 0,
    Menus   = 1 << 1,
    Combat  = 1 << 2,
    Aiming  = 1 << 3,
    Talking = 1 << 4,
}
