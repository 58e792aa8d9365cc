using System;
using System.Numerics;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The colours the sky is drawn with: the backdrop, the palettes the objects are
/// lit by, and the fogs the terrains are faded with. Each colour is blended from the
/// two gradients by their blend factor and rounded to 8 bits a channel.
/// </summary>
public readonly record struct SkyColors(
    Vector3 Tint,
    Vector3 Sky,
    Vector3 Fog,
    Vector3 Cloud,
    Vector3 Sun)
{
    /// <summary>The colours the sky is being drawn with at <paramref name="timeOfDay"/>.</summary>
    public static SkyColors At(SkyGradient from, SkyGradient to, float change, float timeOfDay,
        float lensFlare = 0f, float brightness = 1f, float dim = 1f)
    {
        float lift = -lensFlare * 0.5f; // The lens flare lowers the backdrop rows.

        Vector3 Tint = Color(SkyGradient.TintRow);
        Vector3 Sky = Fade(Color(SkyGradient.SkyRow));
        float backdrop = FromSky(Tint.X);
        float horizon = FromSky(Tint.Y);
        float tint = (float)(brightness * 0.2 * dim);
        return new SkyColors(
            ToBytes(Vector3.Clamp(Sky * tint + new Vector3(backdrop), Vector3.Zero, Vector3.One)),
            ToBytes(Vector3.Clamp(Sky * tint + new Vector3(horizon), Vector3.Zero, Vector3.One)),
            ToBytes(Fade(Color(SkyGradient.FogRow))),
            ToBytes(Fade(Color(SkyGradient.CloudRow))),
            ToBytes(Fade(Color(SkyGradient.SunRow))));

        Vector3 Color(int row)
        {
            Vector3 c = from.Sample(row, timeOfDay);
            return change > 0 && to != null ? c - (c - to.Sample(row, timeOfDay)) * change : c;
        }
        Vector3 Fade(Vector3 c) => c * brightness * dim; // The palettes are faded whole.
        float FromSky(float row) => (float)(row * 0.65 + 0.15 + lift) * brightness * dim;
    }

    /// <summary>
    /// The colours of a sky lit by lightning: the tint and sky colours turned white.
    /// </summary>
    public SkyColors Flashed() => this with { Tint = Vector3.One, Sky = Vector3.One };

    /// <summary>
    /// Where the scenery's distance fog begins, drawn nearer as the haze advances.
    /// </summary>
    public static int FogStart(float fogTime) => 996 - (short)(int)(fogTime * 40);

    /// <summary>A colour rounded to 8 bits a channel.</summary>
    public static Vector3 ToBytes(Vector3 c) => new(Byte(c.X), Byte(c.Y), Byte(c.Z));

    /// <summary>One channel rounded to 8 bits, the way the graphics card stores it.</summary>
    private static float Byte(float channel) => ColorBytes.Single(Math.Clamp(channel, 0f, 1f) * 255f) / 255f;
}
