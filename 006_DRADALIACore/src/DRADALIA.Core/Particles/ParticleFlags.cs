/*
 * Particle flags as ushort bits, set at bits zero through eleven and at fourteen and fifteen; None
 * is zero.
 */
namespace DRADALIA.Core.Particles;

[Flags]
public enum ParticleFlags : ushort
{
    None           = 0,
    FreeAtDeath    = 1 << 0,
    KeepAtDeath    = 1 << 1,
    OwnOrientation = 1 << 2,
    Modifier       = 1 << 3,
    Visible        = 1 << 4,
    New            = 1 << 5,
    MultiplyByW    = 1 << 6,
    AddPosition    = 1 << 7,
    AddVelocity    = 1 << 8,
    AddColor       = 1 << 9,
    AddScale       = 1 << 10,
    AddToTarget    = 1 << 11,
    /// <summary>
    /// Unmodified and Chain sit at bits fourteen and fifteen, above the run of Add flags.
    /// </summary>
    Unmodified     = 1 << 14,
    Chain          = 1 << 15,
}
