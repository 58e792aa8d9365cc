/*
 * Describes a map voxel object: its placement, type flags, linked object indices and a payload of
 * either scene models or a light. Visibility and enablement come from a flag id plus an inversion
 * bit in Flags.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DRADALIA.Rom.Maps;

public sealed record VoxelObject(
    int Index,
    Vector3 Position,
    float Radius,
    VoxelType Type,
    VoxelFlags Flags,
    IReadOnlyList<short> Links,
    ushort FlagA,
    ushort FlagB,
    ushort FlagC,
    VoxelData Data)
{
    public const int Size = 108;

    /// <summary>
    /// Visible reads FlagC and Enabled reads FlagA, and each gate is inverted when the matching
    /// VoxelFlags bit is set.
    /// </summary>
    public RomFlagGate Visible => new(FlagC, Flags.HasFlag(VoxelFlags.InvertVisible));
    public RomFlagGate Enabled => new(FlagA, Flags.HasFlag(VoxelFlags.InvertEnabled));
}

public abstract record VoxelData;

public readonly record struct RomSceneModel(int Borg, float DrawDistance);

public sealed record SceneData(
    IReadOnlyList<RomSceneModel> Models,
    int Lods,
    Vector3 Rotation,   // Euler angles, radians
    Vector3 Scale,
    global::DRADALIA.Plugins.Records.Rgba Tint,
    RomSceneObjectFlags SceneFlags) : VoxelData
{
    /// <summary>
    /// System.Numerics uses row vectors, so this product applies the X rotation first, then Y, then
    /// Z; Normalize removes rounding drift.
    /// </summary>
    public Quaternion Orientation =>
        Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(
            Matrix4x4.CreateRotationX(Rotation.X) *
            Matrix4x4.CreateRotationY(Rotation.Y) *
            Matrix4x4.CreateRotationZ(Rotation.Z)));
}

public sealed record LightData(
    global::DRADALIA.Plugins.Records.Rgba From,
    global::DRADALIA.Plugins.Records.Rgba To,
    global::DRADALIA.Plugins.Records.LightKind Kind,
    float Speed) : VoxelData;
