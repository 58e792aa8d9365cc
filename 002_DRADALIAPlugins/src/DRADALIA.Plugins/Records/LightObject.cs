using System;
using System.Numerics;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records
{
// A point/spot light lerping between `From` and `To` at `Speed`.
public sealed record LightObject(int Index, Vector3 Position, float Radius, PakVariant Pak, FlagGate Visible,
                                 Rgba From, Rgba To, LightKind Kind, float Speed,
                                 [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Occludable,
                                 [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool FacesCamera = false) : MapObject(Index, Position, Radius, Pak, Visible);
}
