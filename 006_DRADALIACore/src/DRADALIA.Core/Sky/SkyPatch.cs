using System.Numerics;

namespace DRADALIA.Core.Sky;

/// <summary>
/// A sprite laid on a small square of space that is always facing you, instead of going to
/// a point directly.
/// </summary>
public readonly record struct SkyPatch(Vector3 Corner, Vector3 Across, Vector3 Down,
    Vector3 Look)
{
    /// <summary>
    /// The screen position of one spot on the square. Zero and zero is the corner, and one
    /// along it is the far side across and down.
    /// </summary>
    public Vector2? At(float across, float down)
     => SkyScreen.Project(Corner + Across * across + Down * down, Look);
    /// <summary>
    /// A square lying along <paramref name="direction"/>, covering
    /// <paramref name="size"/> on screen and turned toward <paramref name="look"/>.
    /// </summary>
    public static SkyPatch Lay(Vector3 direction, Vector2 heading, Vector2 offset,
     Vector2 size, Vector3 look)
    {
        // Across is the heading turned a quarter turn and kept level.
        var across = new Vector3(-heading.Y, 0, heading.X);
        var down = Vector3.Cross(across, direction);
        // The direction marks the corner, not the centre; pixel offsets divided by Focal become
        // lengths at unit distance.
        var corner = direction + (across * offset.X - down * offset.Y) / SkyScreen.Focal;
        // Sizes likewise span that many pixels when the square sits at unit distance straight
        // ahead.
        return new SkyPatch(corner, across * (size.X / SkyScreen.Focal), -down * (size.Y / SkyScreen.Focal), look);
    }
}
