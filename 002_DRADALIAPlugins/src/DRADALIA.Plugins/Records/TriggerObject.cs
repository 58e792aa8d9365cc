using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Represents a trigger object.
/// </summary>
/// <param name="Kind">The trigger kind.</param>
/// <param name="Flag">The optional flag.</param>
/// <param name="Request">The optional request.</param>
/// <param name="Toggle">The optional toggle.</param>
/// <param name="KeepFlags">The optional keep flags.</param>
/// <param name="AddFlags">The optional add flags.</param>
public sealed record TriggerObject(int Index, Vector3 Position, float Radius, PakVariant Pak, FlagGate Visible, TriggerKind Kind, RecordId? Flag = null, int? Request = null, int? Toggle = null, int? KeepFlags = null, int? AddFlags = null)
    : MapObject(Index, Position, Radius, Pak, Visible);
