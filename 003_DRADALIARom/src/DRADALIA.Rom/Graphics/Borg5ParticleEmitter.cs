using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Graphics;

/// <summary>
/// A particle emitter (192 bytes).
/// </summary>
/// <param name="Locator">Emitter locator.</param>
/// <param name="Target">Optional attractor for particles.</param>
/// <param name="Request">Access-table slot of a particle texture.</param>
/// <param name="Lifetime">How long the emitter emits particles.</param>
/// <param name="ParticleLifetime">The lifetime the spawned particles receive.</param>
/// <param name="Delay">Delay before the emitter begins.</param>
/// <param name="Flags">Emitter behavior.</param>
/// <param name="EmitterSpeed">Rate at which particles leave the emitter.</param>
/// <param name="Interval">Frames between spawns.</param>
/// <param name="Texture">Particle Texture index.</param>
/// <param name="Burst">The higher this is the more particles are produced.</param>
/// <param name="Position">Position relative to its locator.</param>
/// <param name="SpawnJitter">Maximum random offset around <paramref name="Position"/>.</param>
/// <param name="TargetPosition">Position of the emission target.</param>
/// <param name="TargetJitter">Maximum random offset around <paramref name="TargetPosition"/>.</param>
/// <param name="VelocityJitter">Maximum random perturbation of the spawn velocity.</param>
/// <param name="Acceleration">Constant acceleration applied to each particle.</param>
/// <param name="AccelerationChange">Change applied to <paramref name="Acceleration"/> over time.</param>
/// <param name="Acceleration2">Second acceleration term.</param>
/// <param name="Acceleration2Change">Change applied to <paramref name="Acceleration2"/> over time.</param>
/// <param name="Direction">Launch direction.</param>
/// <param name="Speed">Initial velocity magnitude.</param>
/// <param name="MinScale">Smallest initial scale.</param>
/// <param name="MaxScale">Largest initial scale.</param>
/// <param name="EndScale">Scale reached at the end of the particle life.</param>
/// <param name="MinColor">Minimum initial tint.</param>
/// <param name="MaxColor">Maximum initial tint.</param>
/// <param name="FadeColor">Tint approached as the particle life progresses.</param>
/// <param name="Unknown40">Purpose is unknown.</param>
public sealed record Borg5ParticleEmitter(
    Borg5Locator Locator,
    Borg5Locator Target,
    ushort Request,
    short Lifetime,
    short ParticleLifetime,
    ushort Delay,
    ParticleEmitterFlags Flags,
    float EmitterSpeed,
    short Interval,
    short Texture,
    ushort Burst,
    Vector3 Position,
    float SpawnJitter,
    Vector3 TargetPosition,
    float TargetJitter,
    float VelocityJitter,
    Vector4 Acceleration,
    Vector4 AccelerationChange,
    Vector4 Acceleration2,
    Vector4 Acceleration2Change,
    Vector3 Direction,
    float Speed,
    float MinScale,
    float MaxScale,
    float EndScale,
    Vector4 MinColor,
    Vector4 MaxColor,
    Vector4 FadeColor,
    float Unknown40)
{
    /// <summary>
    /// Reserved bytes and markers after <c>FadeColor</c>.
    /// </summary>
    private static readonly byte[] Tail = BuildTail();

    /// <summary>Size of one emitter record on disk.</summary>
    public const int Size = 0xC0;

    /// <summary>
    /// Parses one raw emitter and validates its unknown reserved fields.
    /// </summary>
    /// <param name="data">Raw <see cref="Size"/>-byte entry.</param>
    public static Borg5ParticleEmitter Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < Size)
            throw new InvalidDataException(
                $"A particle emitter is 0x{Size:X} bytes, not 0x{data.Length:X}.");

        // Only the first Size bytes are kept, so a longer span is accepted and the bytes after
        // 0xC0 are ignored.
        byte[] record = data[..Size].ToArray();
        // Bytes 6-7 and 22-23 must be zero, and bytes 172-191 must match Tail byte for byte. Any
        // other value rejects the whole record rather than dropping data the record has no field
        // for.
        if (U16(record, 6) != 0 || U16(record, 22) != 0 ||
            !record.AsSpan(172).SequenceEqual(Tail))
        {
            throw new InvalidDataException("A particle emitter has an unknown field set.");
        }

        // Unknown40 is read from offset 64 (0x40), between VelocityJitter and Acceleration, but
        // passed last because it is the last record parameter.
        return new Borg5ParticleEmitter(
            Borg5Locator.FromRaw(U16(record, 0)),
            Borg5Locator.FromRaw(U16(record, 2)),
            U16(record, 4),
            S16(record, 8),
            S16(record, 10),
            U16(record, 12),
            (ParticleEmitterFlags)U16(record, 14),
            F32(record, 16),
            S16(record, 20),
            S16(record, 24),
            U16(record, 26),
            V3(record, 28),
            F32(record, 40),
            V3(record, 44),
            F32(record, 56),
            F32(record, 60),
            V4(record, 68),
            V4(record, 84),
            V4(record, 100),
            V4(record, 116),
            V3(record, 132),
            F32(record, 144),
            F32(record, 148),
            F32(record, 152),
            F32(record, 156),
            C4(record, 160),
            C4(record, 164),
            C4(record, 168),
            F32(record, 64));
    }

    /// <summary>
    /// The tail is 15 zero bytes, then FF 00 00 00 FF: 20 bytes, which is exactly what remains
    /// after offset 172 (172 + 20 = 192).
    /// </summary>
    private static byte[] BuildTail()
    {
        ReadOnlySpan<byte> reserved = new byte[15];
        byte[] result = new byte[reserved.Length + 5];
        int at = 0;
        reserved.CopyTo(result.AsSpan(at, reserved.Length));
        at += reserved.Length;
        result[at++] = 0xFF;
        result[at++] = 0;
        result[at++] = 0;
        result[at++] = 0;
        result[at] = 0xFF;
        return result;
    }

    private static ushort U16(byte[] d, int at) => Be.U16(d, at);

    private static short S16(byte[] d, int at) => Be.S16(d, at);

    private static float F32(byte[] d, int at) => Be.F32(d, at);

    /// <summary>
    /// The three floats sit 4 bytes apart, so a Vector3 spans 12 bytes, for example Position at
    /// 28-39.
    /// </summary>
    private static Vector3 V3(byte[] d, int at) =>
        new(F32(d, at), F32(d, at + 4), F32(d, at + 8));

    /// <summary>
    /// A Vector4 spans 16 bytes, which is why the four acceleration fields start at 68, 84, 100 and
    /// 116.
    /// </summary>
    private static Vector4 V4(byte[] d, int at) =>
        new(F32(d, at), F32(d, at + 4), F32(d, at + 8), F32(d, at + 12));

    /// <summary>
    /// Each channel is one byte scaled to 0..1. For example, 0xFF gives 1.0 and 0x80 gives 128/255,
    /// about 0.502.
    /// </summary>
    private static Vector4 C4(byte[] d, int at) =>
        new Vector4(d[at], d[at + 1], d[at + 2], d[at + 3]) / 255f;
}
