/*
 * Byte codes 0 to 3, one for each sky object kind, End included.
 */
namespace DRADALIA.Rom.Engine;

public enum SkyObjectKind : byte
{
    Sun  = 0x00,
    Moon = 0x01,
    Star = 0x02,
    End  = 0x03,
}
