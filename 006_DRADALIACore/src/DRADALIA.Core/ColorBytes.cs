namespace DRADALIA.Core;

/// <summary>A colour channel worked out in floating point, back to a byte: truncated, and held to 0 to 255.</summary>
public static class ColorBytes
{
    public static byte Single(float value) => float.IsNaN(value) ? (byte)0 : (byte)Math.Clamp((int)value, 0, 255);

    public static byte Double(double value) => double.IsNaN(value) ? (byte)0 : (byte)Math.Clamp((int)value, 0, 255);
}
