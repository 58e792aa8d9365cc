using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Represents a save point object.
/// </summary>
public sealed record SavePointObject(int Index, Vector3 Position, float Radius, PakVariant Pak, FlagGate Visible)
    : MapObject(Index, Position, Radius, Pak, Visible);
