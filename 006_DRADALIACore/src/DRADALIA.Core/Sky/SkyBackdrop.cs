using System;
using System.Numerics;

namespace DRADALIA.Core.Sky;

/// <summary>Draws the sky backdrop line by line.</summary>
public static class SkyBackdrop
{
    /// <summary>The screen is 240 lines tall.</summary>
    public const int ScreenLines = 240;

    /// <summary>The line below the last dome line.</summary>
    public const int Span = 200;

    /// <summary>The number of lines in the dome band.</summary>
    public const int DomeLines = 199;

    /// <summary>The dome's pitch, in radians.</summary>
    public static readonly float DomePitch = MathF.Atan(MathF.Sin(Degrees.ToRadians(15f)));

    /// <summary>How many screen lines the dome is lowered by.</summary>
    public static readonly int DomeDown = (int)(MathF.Sin(MathF.Sin(DomePitch)) * ScreenLines);

    /// <summary>
    /// Draws the backdrop across the screen: the dome across the top, and the rest of
    /// the screen in the colour of the dome's last line. A screen looking down far
    /// enough to see no dome is cleared.
    /// </summary>
    public static void Draw(SkyGradient from, SkyGradient to, float change, float timeOfDay,
        Vector3 look, Vector3 fog, Span<Vector3> lines, float fogTime = 0f, float lensFlare = 0f,
        float brightness = 1f, float dim = 1f)
    {
        if (lines.Length < ScreenLines) throw new ArgumentException($"The screen has {ScreenLines} lines.", nameof(lines));
        // Looking along Y = 0 gives up = 0 and rows = 200, which the cap below cuts to 199, so top
        // = 1. A large enough downward look makes rows zero or less, and the screen is cleared.
        int up = (int)(MathF.Sin(-look.Y) * ScreenLines);
        short rows = (short)(Span - up);
        if (rows <= 0) { lines.Slice(0, ScreenLines).Clear(); return; }
        // Capping at 199 keeps top at 1 or more, so Dome and a level Draw build the same lines.
        rows = Math.Min(rows, (short)DomeLines);
        int top = Span - rows;
        Lines(from, to, change, timeOfDay, fog, lines[..rows], top, fogTime, lensFlare, brightness, dim);
        int horizon = rows;
        lines.Slice(horizon, ScreenLines - horizon).Fill(lines[rows - 1]);
    }

    /// <summary>
    /// How far the dome reaches down the screen, as a fraction of its height.
    /// </summary>
    public static float DomeFraction(float elevation)
    {
        float upwards = elevation + DomePitch;
        float edge = upwards >= 1.5697963f ? float.NegativeInfinity
            : SkyScreen.Middle.Y - SkyScreen.Focal * MathF.Tan(upwards) + DomeDown;
        // Angles at or above 1.5697963 give minus infinity, which the clamp turns into 0.005.
        return Math.Clamp(edge / 200f, 0.005f, 0.995f);
    }

    /// <summary>
    /// Draws the dome alone, at its full 199 lines.
    /// </summary>
    public static void Dome(SkyGradient from, SkyGradient to, float change, float timeOfDay,
        Vector3 fog, Span<Vector3> lines, float fogTime = 0f, float lensFlare = 0f)
    {
        if (lines.Length < DomeLines) throw new ArgumentException($"The dome has {DomeLines} lines.", nameof(lines));
        Lines(from, to, change, timeOfDay, fog, lines[..DomeLines], 1, fogTime, lensFlare,
            brightness: 1f, dim: 1f);
    }

    /// <summary>
    /// Builds a run of the sky's rows. <paramref name="top"/> is the
    /// screen line the first of them is drawn at; the colour is blended from the two
    /// neighbouring rows of the gradient with the screen position's remainder.
    /// </summary>
    private static void Lines(SkyGradient from, SkyGradient to, float change, float timeOfDay,
        Vector3 fog, Span<Vector3> lines, int top, float fogTime, float lensFlare,
        float brightness, float dim)
    {
        float column = timeOfDay * 12;
        // The column wraps at 12. For example, timeOfDay 0.95 gives column 11.4, x0 = 11, x1 = 0
        // and xScale = 0.4.
        int x0 = (short)(int)column % 12;
        int x1 = (x0 + 1) % 12;
        float xScale = column - x0;
        // Fog is fully mixed in once fogTime reaches 0.5.
        float fogMix = MathF.Min(fogTime * 2, 1);
        for (int i = 0; i < lines.Length; i++)
        {
            float position = (i + top) / 200f * 31;
            short row = (short)(int)position;
            Vector3 color = Sample(from, row, position - row, x0, x1, xScale);
            if (change > 0 && to != null)
                color -= (color - Sample(to, row, position - row, x0, x1, xScale)) * change;
            if (lensFlare != 0 || fogMix != 0)
            {
                color += new Vector3(lensFlare);
                color -= (color - fog) * fogMix;
                // The clamp only happens when there is a flare or fog.
                color = Vector3.Clamp(color, Vector3.Zero, Vector3.One);
            }
            if (brightness < 1) color *= brightness;
            if (dim < 1) color *= dim;
            lines[i] = SkyColors.ToBytes(color);
        }
    }

    private static Vector3 Sample(SkyGradient g, int row, float down, int column, int next, float across)
    {
        Vector3 a = Vector3.Lerp(g[column, row], g[column, row + 1], down);
        Vector3 b = Vector3.Lerp(g[next, row], g[next, row + 1], down);
        return Vector3.Lerp(a, b, across);
    }
}
