/*
 * Per-material draw-state bits for culling, shading, filtering, depth testing and texture
 * addressing.
 */
namespace DRADALIA.Rom.Graphics;

// 32-bit draw-state mode flags.
[Flags]
public enum Borg2MaterialFlags : uint
{
    None           = 0,
    EnvironmentMap = 1 << 0,
    TexGenLinear   = 1 << 1,
    CullBack       = 1 << 2,
    Unlit          = 1 << 3,
    SmoothShade    = 1 << 4,
    Unknown20      = 1 << 5,
    Unknown40      = 1 << 6,
    PointFilter    = 1 << 7,
    Unknown100     = 1 << 8,
    NoZBuffer      = 1 << 9,
    Unknown400     = 1 << 10,
    Unknown800     = 1 << 11,
    /// <summary>
    /// Wrap and mirror bits come in S/T pairs, one per texture axis, and the upper 16 bits of the
    /// uint are unnamed.
    /// </summary>
    WrapS          = 1 << 12,
    WrapT          = 1 << 13,
    MirrorS        = 1 << 14,
    MirrorT        = 1 << 15,
}
