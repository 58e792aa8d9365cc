/*
 * Holds one particle emitter's settings as an immutable positional record: where it sits and aims,
 * its timing counts, an optional texture, movement vectors with scale factors, and size and colour
 * ranges.
 */
using System;
using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// As a sealed record, two emitters are equal when every positional value matches, and a changed
/// emitter is made as a copy with a with-expression.
/// </summary>
public sealed record ParticleEmitter(
    ParticleLocator Locator,
    ParticleLocator Target,
    int? Request,
    ParticleEmitterFlags Flags,
    int Lifetime,
    int ParticleLifetime,
    int Delay,
    int Interval,
    int Burst,
    RecordId? Texture,
    int TextureSlot,
    float EmitterSpeed,
    Vector3 Position,
    float SpawnJitter,
    Vector3 TargetPosition,
    float TargetJitter,
    float VelocityJitter,
    Vector3 Acceleration,
    float AccelerationScale,
    Vector3 AccelerationChange,
    float AccelerationChangeScale,
    Vector3 Acceleration2,
    float Acceleration2Scale,
    Vector3 Acceleration2Change,
    float Acceleration2ChangeScale,
    Vector3 Direction,
    float Speed,
    float MinScale,
    float MaxScale,
    float EndScale,
    Rgba MinColor,
    Rgba MaxColor,
    Rgba FadeColor,
    float Unknown40
);
