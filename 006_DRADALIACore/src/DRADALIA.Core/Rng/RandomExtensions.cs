namespace DRADALIA.Core.Rng;

/// <summary>
/// Draws built on one <see cref="IRandom" />. Keeping the same draws in the same order is what
/// makes a seed reproduce the same run.
/// </summary>
public static class RandomExtensions
{
    /// <summary>In [0, n) by multiply-shift - not <c>rand()%n</c>.</summary>
    public static uint Below(this IRandom random, uint n) => n == 0 ? 0 : (uint)(((ulong)n) * random.Next() >> 32);

    public static float Between(this IRandom random, float a, float b)
    {
        if (a == b)
        {
            return a;
        }

        var (low, high) = a <= b ? (a, b) : (b, a);
        return (random.Float(1) * (high - low)) + low;
    }

    public static int Range(this IRandom random, int a, int b)
    {
        if (a == b)
        {
            return a;
        }

        var (low, high) = a < b ? (a, b) : (b, a);
        return (int)random.Below((uint)(high - low + 1)) + low;
    }

    public static float Float(this IRandom random, float x) => x == 0 ? x : random.Next() / 4294967296f * x;

    /// <summary>
    /// Rolls <paramref name="dice" /> dice with <paramref name="sides" /> sides,
    /// added together; both counts are taken as bytes and the total as a 16-bit value.
    /// </summary>
    public static int RollD(this IRandom random, int dice, int sides)
    {
        var total = 0;
        for (var i = 0; i < (byte)dice; i++)
        {
            total = (ushort)(total + random.Range(1, (byte)sides));
        }

        return total;
    }
}
