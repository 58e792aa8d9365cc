using System.Numerics;

namespace DRADALIA.Core.Scenes;

/// <summary>The camera one scene setup is drawn from.</summary>
public readonly record struct SceneView(Vector3 Focus, Vector2 Camera, Vector2 Look, float AimDistance, ViewCone Cone)
{
    /// <summary>A view aimed along a ground ray, whose length is <see cref="AimDistance" />.</summary>
    public static SceneView Aimed(Vector3 focus, Vector3 camera, Vector3 aim, ViewCone cone)
    {
        var look = new Vector2(camera.X, camera.Z);
        var toAim = new Vector2(aim.X, aim.Z) - look;
        var aimDistance = toAim.Length();
        return new(focus, look, aimDistance > 0 ? toAim / aimDistance : Vector2.Zero, aimDistance, cone);
    }
}

/// <summary>
/// The half-angles, in radians, at which an object off the camera's line starts to fade and is gone.
/// </summary>
public readonly record struct ViewCone(float FadeFrom, float Gone)
{
    /// <summary>The original's half-angles.</summary>
    public static readonly ViewCone Original = new(0.6544875f, 0.7417525f);

    /// <summary>
    /// The cone is a fixed horizontal half-angle tuned for 4:3, so a wider aspect widens it in
    /// proportion; 4:3 or narrower keeps the original.
    /// </summary>
    public static ViewCone For(float aspect)
    {
        var widening = aspect / (4f / 3);
        return widening <= 1
                ? Original
                : new ViewCone(
                    MathF.Atan(MathF.Tan(Original.FadeFrom) * widening),
                    MathF.Atan(MathF.Tan(Original.Gone) * widening));
    }
}
