/*
 * Packs one particle's drawable state into a read-only value record compared by value.
 */
using System.Numerics;

using DRADALIA.Plugins.Records;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Particles;

/// <summary>
/// Texture and Orientation may be null, and Orientation defaults to null when omitted.
/// </summary>
public readonly record struct ParticleSprite(
   // Emitter ID
   int Emitter,
   RecordId? Texture,
   Vector3 Position,
   Vector3 Previous,
   Vector2 Size,
   // RGBA tint
   Rgba Color,
   Quaternion? Orientation = null
);
