/*
 * Precipitation stored in a byte: None is zero, then Rain and Snow.
 */
namespace DRADALIA.Core.Calendar;

public enum Precipitation : byte
{
    None,
    Rain,
    Snow,
}
