/*
 * Emitter flags as ushort bits, set at bits zero to two and twelve to fifteen; Default ORs four of
 * them together.
 */
namespace DRADALIA.Core.Particles;

[Flags]
public enum EmitterFlags : ushort
{
    None             = 0,
    FreeAtEnd        = 1 << 0,
    KeepAtEnd        = 1 << 1,
    WaitForParticles = 1 << 2,
    FirstPass        = 1 << 12,
    Moves            = 1 << 13,
    Bounces          = 1 << 14,
    InUse            = 1 << 15,
    Default          = InUse | WaitForParticles | KeepAtEnd | FreeAtEnd,
}
