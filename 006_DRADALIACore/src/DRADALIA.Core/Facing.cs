using System.Numerics;

namespace DRADALIA.Core;

/// <summary>Headings on the ground plane, as unit vectors.</summary>
public static class Facing
{
    /// <summary><paramref name="v"/> turned by the angle whose sine and cosine are given.</summary>
    public static Vector2 Rotate(Vector2 v, float sin, float cos) =>
        new((v.X * cos) + (v.Y * sin), (v.Y * cos) - (v.X * sin));

    /// <summary><paramref name="from"/> turned toward <paramref name="to"/> by at most <paramref name="most"/> radians, the shorter way.</summary>
    public static Vector2 Turn(Vector2 from, Vector2 to, float most)
    {
        if (to.LengthSquared() < 1e-12f) return from;
        if (from.LengthSquared() < 1e-12f) return Vector2.Normalize(to);
        float gap = Gap(from, to);
        if (MathF.Abs(gap) <= most) return Vector2.Normalize(to);
        float turn = MathF.CopySign(most, gap);
        (float s, float c) = MathF.SinCos(turn);
        Vector2 unit = Vector2.Normalize(from);
        return new((unit.X * c) - (unit.Y * s), (unit.X * s) + (unit.Y * c));
    }

    /// <summary>Whether <paramref name="heading"/> points the way of <paramref name="to"/>.</summary>
    public static bool Arrived(Vector2 heading, Vector2 to) =>
        to.LengthSquared() < 1e-12f || MathF.Abs(Gap(heading, to)) < 1e-4f;

    /// <summary>The signed angle from one heading to the other.</summary>
    private static float Gap(Vector2 from, Vector2 to) =>
        MathF.Atan2((from.X * to.Y) - (from.Y * to.X), Vector2.Dot(from, to));
}
