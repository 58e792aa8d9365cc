using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Sky;

/// <summary>
/// One of the sun, moon, and stars being drawn.
/// </summary>
public readonly record struct SkySprite(RecordId Image, Vector2 At, float Scale,
    Vector3 Color, float Alpha, SkyPatch? Patch = null);
