namespace DRADALIA.Core;

/// <summary>Angles in degrees, as the original keeps them.</summary>
public static class Degrees
{
    public static float ToRadians(float degrees) => degrees * (MathF.PI / 180f);
}
