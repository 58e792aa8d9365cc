namespace DRADALIA.Core.Scenes;

/// <summary>
/// The draw distance is a view plane, scaled by the fog: with no fog the planes reach
/// <see cref="FarScale" /> times as far, and the scale falls to 1 as the fog thickens.
/// </summary>
public static class DrawDistance
{
    public const float FarScale = 1.6666666f;
    public const float ThickestFog = 0.75f;

    const float Shrink = -0.6666666f;

    public static float Scale(float fogTime) => FarScale + (Shrink * Math.Clamp(fogTime / ThickestFog, 0f, 1f));

    public static (float Near, float Far) Planes((float Near, float Far) original, float fogTime)
    {
        var scale = Scale(fogTime);
        return (original.Near * scale, original.Far * scale);
    }

    public static float Distance((float Near, float Far) planes, float onScale)
    {
        var (near, far) = planes;
        const float middle = 500f, depth = 500f;
        var scale = (onScale - middle) / depth;
        return 2 * far * near / (far + near - (scale * (far - near)));
    }
}
