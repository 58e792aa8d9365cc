using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Maps;

/// <summary>
/// Camera predicate data — immutable, per-asset.
/// Carries reference point, camera flags, and float values
/// for camera control triggers.
/// </summary>
public sealed record CameraData(
    ushort RefPoint,
    CameraFlags CameraFlags,
    Vector3 Values
) : VoxelData
{
    public float Duration => Values.Z;

}
