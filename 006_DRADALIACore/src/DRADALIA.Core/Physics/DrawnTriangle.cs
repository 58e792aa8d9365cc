using System.Numerics;

namespace DRADALIA.Core.Physics;

/// <summary>
/// One authored triangle that rays are cast against. An absorbing one keeps what hits it
/// rather than reflecting it.
/// </summary>
public readonly record struct DrawnTriangle(Vector3 A, Vector3 B, Vector3 C, bool Absorbs = false);
