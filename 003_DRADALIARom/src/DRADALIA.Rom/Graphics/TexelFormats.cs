/*
 * Gives each texel format its bit width and the number of palette entries it needs, which a
 * decoder uses to size rows and check palettes before reading.
 */
using System;

namespace DRADALIA.Rom.Graphics;

public static class TexelFormats
{
    /// <summary>
    /// A format not listed here throws rather than returning zero.
    /// </summary>
    public static int BitsPerTexel(this TexelFormat format) => format switch
    {
        TexelFormat.Rgba32 => 32,
        TexelFormat.Rgba16 or TexelFormat.Ia16 => 16,
        TexelFormat.Ia8 or TexelFormat.I8 or TexelFormat.Ci8 => 8,
        TexelFormat.Ia4 or TexelFormat.I4 or TexelFormat.Ci4 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>
    /// Zero means no palette is needed.
    /// </summary>
    public static int PaletteSize(this TexelFormat format) => format switch
    {
        TexelFormat.Ci8 => 256,
        TexelFormat.Ci4 => 16,
        _ => 0,
    };
}
