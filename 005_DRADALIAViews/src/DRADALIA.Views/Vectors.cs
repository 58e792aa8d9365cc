using Godot;

namespace DRADALIA.Views;

/// The one place the simulation's System.Numerics vectors meet Godot's. The models stay dependency-free.
public static class Vectors
{
    public static Vector3 ToGodot(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    public static System.Numerics.Vector3 ToNumerics(this Vector3 v) => new(v.X, v.Y, v.Z);

    public static Vector2 ToGodot(this System.Numerics.Vector2 v) => new(v.X, v.Y);

    public static System.Numerics.Vector2 ToNumerics(this Vector2 v) => new(v.X, v.Y);
}
