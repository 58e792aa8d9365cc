/*
 * Ushort texel format codes and flag bits for texture headers; formats number from Rgba16 = 0,
 * unlike Borg8Format, which starts at 1.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace DRADALIA.Rom.Graphics;

public enum Borg1Format : ushort
{
    Rgba16 = 0,
    Ia16   = 1,
    Ci8    = 2,
    Ia8    = 3,
    I8     = 4,
    Ci4    = 5,
    Ia4    = 6,
    I4     = 7,
    Rgba32 = 8,
}

[Flags]
public enum Borg1Flags : ushort
{
    None           = 0,
    /// <summary>
    /// Named flags begin at bit 5, and bits 0-4 have no members.
    /// </summary>
    HasTransparency = 1 << 5, // 0x20
    Detail         = 1 << 6,  // 0x40
    Sharpen        = 1 << 7,  // 0x80
    Procedural     = 1 << 8,  // 0x100
    Moving         = 1 << 9,  // 0x200
}
