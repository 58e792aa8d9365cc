namespace DRADALIA.Core;

/// <summary>
/// Progenitor's colour rounding, which is half away from zero,
/// while this runtime's convert is half to even (probed in Color.ConvertTo).
/// Named and kept where the legacy float paths need it; the exact paths
/// never come through here.
/// </summary>
public static class Rounding
{
    public static byte HalfAwayToByte(float value) =>
        (byte)(value > 0 ? (int)(value + 0.5f) : -(int)(0.5f - value));

    public static byte HalfAwayToByte(double value) =>
        (byte)(value > 0 ? (int)(value + 0.5) : -(int)(0.5 - value));
}
