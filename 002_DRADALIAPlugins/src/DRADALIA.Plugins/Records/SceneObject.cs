using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records
{
// A visible bit of the world: a clump of models posed by a pitch/yaw/roll rotation
// and a per-axis scale, with a tint. `Rotation` holds X = pitch, Y = yaw, Z = roll.
public sealed record SceneObject(int Index, Vector3 Position, float Radius, PakVariant Pak, FlagGate Visible,
                                 IReadOnlyList<SceneModel> Models, int Lods, Vector3 Rotation, Vector3 Scale, Rgba Tint,
                                 SceneObjectFlags Flags) : MapObject(Index, Position, Radius, Pak, Visible)
{
    /// <summary>The orientation <see cref="Rotation"/> describes: applied as
    /// X (pitch), then Y (yaw), then Z (roll). Re-derived per call —
    /// build it once if that matters.</summary>
    public Quaternion Orientation() => Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(Rotation.X) * Matrix4x4.CreateRotationY(Rotation.Y) * Matrix4x4.CreateRotationZ(Rotation.Z)));

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool GoesOut { get; init; }
}
}
