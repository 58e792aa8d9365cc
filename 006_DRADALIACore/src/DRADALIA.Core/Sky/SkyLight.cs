using System;
using System.Numerics;
using DRADALIA.Core.Calendar;

namespace DRADALIA.Core.Sky;

/// <summary>How the world is lit: sun and moon directions, ambients and shading.</summary>
public static class SkyLight
{
    /// <summary>
    /// The direction the sun is drawn on the world, from its height in the sky.
    /// <paramref name="azimuth"/> is in degrees.
    /// </summary>
    public static Vector3 SunDirection(float timeOfDay, float azimuth = 90f)
    {
        float height = Degrees.ToRadians(GameClock.SunHeight(timeOfDay));
        (float east, float north) = MathF.SinCos(Degrees.ToRadians(azimuth));
        float across = MathF.Cos(height);
        return new Vector3(across * east, MathF.Sin(height), across * north);
    }

    /// <summary>The direction the moon is drawn on its disc, from its height in the sky.</summary>
    public static Vector3 MoonDirection(float timeOfDay, float azimuth = 0f)
    {
        float height = Degrees.ToRadians(GameClock.MoonHeight(timeOfDay));
        (float east, float north) = MathF.SinCos(Degrees.ToRadians(azimuth));
        float across = MathF.Cos(height);
        return new Vector3(across * east, MathF.Sin(height), across * north);
    }

    /// <summary>
    /// The ground-plane ambient: half the sky colour, rounded to 8 bits a channel.
    /// </summary>
    public static Vector3 BodyAmbient(SkyColors colors)
        => SkyColors.ToBytes(colors.Sky * 0.5f);

    /// <summary>The placed-object ambient: the sky tint colour.</summary>
    public static Vector3 ObjectAmbient(SkyColors colors) => colors.Tint;

    /// <summary>The sun colour reaching an object: none, indoors.</summary>
    public static Vector3 SunColor(SkyColors colors, bool outdoor)
        => outdoor ? colors.Sun : Vector3.Zero;

    /// <summary>
    /// The shader's shade: <c>ambient + sun x max(dot(normal, sunDirection), 0)</c>,
    /// capped at 1 — which is why a surface turned from the sun keeps its colour and
    /// never goes black.
    /// </summary>
    public static Vector3 Shade(Vector3 normal, Vector3 ambient, Vector3 sunDirection, Vector3 sunColor)
        => Vector3.Min(ambient + sunColor * MathF.Max(Vector3.Dot(normal, sunDirection), 0f), Vector3.One);
}
