using System.Numerics;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The screen position of a direction in the sky.
/// </summary>
public static class SkyScreen
{
    /// <summary>
    /// The width of the screen.
    /// </summary>
    public const float Width = 320;
    /// <summary>
    /// The height of the screen.
    /// </summary>
    public const float Height = 240;
    /// <summary>
    /// How far a unit direction is spread on screen in the original placement.
    /// </summary>
    public const float Spread = 300;
    /// <summary>
    /// The middle of the screen.
    /// </summary>
    public static Vector2 Middle => new(Width / 2, Height / 2);
    /// <summary>
    /// The distance to the screen, in pixels, for a vertical view of 45 degrees.
    /// </summary>
    public static readonly float Focal = Middle.Y / MathF.Tan(Degrees.ToRadians(
     22.5f));
    /// <summary>
    /// The screen position of <paramref name="direction"/> while looking along
    /// <paramref name="look"/>, or <see langword="null"/> when it faces away.
    /// </summary>
    public static Vector2? Project(Vector3 direction, Vector3 look)
    {
        var along = Vector3.Dot(direction, look);
        // Directions at or behind the eye plane are dropped, which also keeps the divide below
        // away from zero.
        if (along <= 1e-3f) return null;
        // A vertical look gives a zero cross product here; Place returns before this when the look
        // has no level part.
        var right = Vector3.Normalize(Vector3.Cross(look, Vector3.UnitY));
        var up = Vector3.Cross(right, look);
        // Screen rows grow downward, hence the negated up; Focal over along gives perspective,
        // about 289.7 pixels per unit straight ahead.
        return Middle + new Vector2(Vector3.Dot(direction, right), -Vector3.Dot(direction, up))
         * (Focal / along);
    }
    /// <summary>
    /// A direction part way round and up, where <paramref name="x"/> and
    /// <paramref name="z"/> point sideways and <paramref name="sineUp"/> points up.
    /// </summary>
    public static Vector3 Direction(float x, float z, float sineUp)
    {
        // Max keeps rounding past plus or minus one from taking a negative root.
        var flat = MathF.Sqrt(MathF.Max(1 - sineUp * sineUp, 0));
        return new Vector3(x * flat, sineUp, z * flat);
    }
}
