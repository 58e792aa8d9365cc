using System.Numerics;

namespace DRADALIA.Rom.Graphics;

using static System.Numerics.Matrix4x4;

/// <summary>
/// One of the matrix transforms in a Borg5: a rotation, position, scale and pivot, and the op that
/// decides how they're composed, with references to the transforms that are its children.
/// </summary>
public sealed record Borg5Transform(
    Borg5TransformFlags Flags,
    Borg5TransformOp Op,
    int[] Children,
    Vector3 Rotation,
    Vector3 Position,
    Vector3 Scale,
    Vector3 Pivot)
{
    /// <summary>The bytes a transform occupies, which a whole array of them is read in steps of.</summary>
    public const int Size = 0x40;

    /// <returns>The matrix this transform contributes, by its op.</returns>
    public Matrix4x4 LocalMatrix() => Op switch
    {
        Borg5TransformOp.PivotRotate => PivotRotate(),
        Borg5TransformOp.Direction => new Matrix4x4 { M31 = Direction.X, M32 = Direction.Y, M33 = Direction.Z, M44 = 1 },
        Borg5TransformOp.LookAt => LookAt(),
        _ => throw new InvalidOperationException($"Unknown transform op {Op}."),
    };

    /// <summary>The direction the heading and pitch point 0, 0, 1 in.</summary>
    public Vector3 Direction => Vector3.Transform(Vector3.UnitZ, Rpy(Rotation.Y, Rotation.X, 0));

    /// <returns>The scaling, rotation and translation of a pivot-rotate transform, or null for any
    /// other op.</returns>
    public (Vector3 Scaling, Quaternion Rotation, Vector3 Translation)? Trs()
    {
        // The shifted and no-op pivot-rotate variants also return null here.
        if (Op != Borg5TransformOp.PivotRotate) return null;
        // Rotation.Y is passed as the roll and Rotation.X as the pitch, the same order LocalMatrix
        // uses.
        var trs = Rpy(Rotation.Y, Rotation.X, Rotation.Z);
        // The pivot, scaled and rotated, is subtracted so that it lands exactly on Position. For
        // example, pivot 1,0,0 with scale 2, no rotation and position 5,0,0 gives translation
        // 3,0,0.
        var translation = Position - Vector3.TransformNormal(Pivot, CreateScale(Scale) * trs);
        // Quaternion.CreateFromRotationMatrix needs a matrix with no scaling, which the rotation on
        // its own doesn't have.
        return (Scale, Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(trs)), translation);
    }

    private Matrix4x4 PivotRotate()
    {
        // With System.Numerics row vectors, the scale applies before the rotation.
        var matrix = CreateScale(Scale) * Rpy(Rotation.Y, Rotation.X, Rotation.Z);
        matrix.Translation = Position - Vector3.TransformNormal(Pivot, matrix);
        return matrix;
    }

    private Matrix4x4 LookAt()
    {
        var direction = Vector3.Normalize(Direction);
        var right = Vector3.Transform(Vector3.UnitY, Rpy(0, 0, Rotation.Z));
        // Right only depends on Rotation.Z and need not be perpendicular to direction, so the two
        // crosses build an orthonormal basis.
        var binormal = Vector3.Normalize(Vector3.Cross(right, direction));
        var normal = Vector3.Cross(direction, binormal);
        return new Matrix4x4(
            binormal.X, binormal.Y, binormal.Z, 0,
            normal.X, normal.Y, normal.Z, 0,
            direction.X, direction.Y, direction.Z, 0,
            Position.X, Position.Y, Position.Z, 1);
    }

    // Rx(roll) x Ry(pitch) x Rz(heading), from angles in degrees.
    private static Matrix4x4 Rpy(float roll, float pitch, float heading) =>
        CreateRotationX(Radians(roll)) * CreateRotationY(Radians(pitch)) * CreateRotationZ(Radians(heading));

    /// <summary>
    /// For example, 90 degrees gives π/2.
    /// </summary>
    private static float Radians(float degrees) => degrees * MathF.PI / 180;
}
