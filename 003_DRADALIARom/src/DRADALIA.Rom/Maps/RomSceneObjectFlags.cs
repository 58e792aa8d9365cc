/*
 * Seven single-bit scene object flags in bits 0 to 6 of a ushort, combined by OR.
 */
namespace DRADALIA.Rom.Maps;

[Flags]
public enum RomSceneObjectFlags : ushort
{
    None         = 0,
    Solid        = 1 << 0,
    Actor        = 1 << 1,
    DrawWhenNear = 1 << 2,
    /// <summary>
    /// Unknown8 is named for its value: bit 3 gives 8.
    /// </summary>
    Unknown8     = 1 << 3,
    Tint         = 1 << 4,
    Fullbright   = 1 << 5,
    Deferred     = 1 << 6,
}
