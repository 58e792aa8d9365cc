/*
 * On-disk texel format codes, numbered from 1, and an int-backed internal format with its own
 * order.
 */
namespace DRADALIA.Rom.Graphics;

// -----------------------------------------------------------------------
// BORG 8 raw physical texel formats.
// -----------------------------------------------------------------------
public enum Borg8Format : ushort
{
    Rgba32 = 1,
    Rgba16 = 2,
    Ia16   = 3,
    Ci8    = 4,
    Ia8    = 5,
    I8     = 6,
    Ci4    = 7,
    Ia4    = 8,
    I4     = 9,
}

// Rom's internal texel format discriminator.
public enum TexelFormat
{
    /// <summary>
    /// The order differs from both file enums, so a numeric cast mismatches them: TexelFormat 1 is
    /// Rgba32, but Borg1Format 1 is Ia16.
    /// </summary>
    Rgba16,
    Rgba32,
    Ia16,
    Ia8,
    Ia4,
    I8,
    I4,
    Ci8,
    Ci4,
}
