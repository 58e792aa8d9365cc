using System.Numerics;

namespace DRADALIA.Core.Particles;

/// <summary>Turns a flat particle, lying across its own Y, to lie across a surface.</summary>
public static class Billboard
{
    /// <summary>The rotation that stands the particle's Y on <paramref name="normal"/>, spun
    /// <paramref name="spin"/> radians about it. The normal must not be straight up.</summary>
    public static Matrix4x4 Align(float spin, Vector3 normal)
    {
        Vector3 up = Vector3.Normalize(normal);
        Vector3 right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, up));
        Vector3 forward = Vector3.Cross(right, up);
        var frame = new Matrix4x4(
            right.X, right.Y, right.Z, 0,
            up.X, up.Y, up.Z, 0,
            forward.X, forward.Y, forward.Z, 0,
            0, 0, 0, 1);
        return Matrix4x4.CreateRotationY(spin) * frame;
    }
}
