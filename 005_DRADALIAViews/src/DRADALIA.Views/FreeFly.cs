using Godot;

namespace DRADALIA.Views;

/// <summary>
/// Up follows the world axis; back is flattened, so pitching never climbs.
/// </summary>
public static class FreeFly
{
    // WASD seen from the camera: right and left with the view, forward and back with the heading.
    public static Vector3 Direction(Basis basis, float right, float up, float back) =>
        basis.X * right + Vector3.Up * up + new Vector3(basis.Z.X, 0f, basis.Z.Z).Normalized() * back;
}
