using System;
using System.Numerics;

namespace DRADALIA.Core.Sky;

/// <summary>
/// The colours a sky is drawn with: a 12 by 37 texture of them. The game's clock
/// slides across its twelve columns; between rows the colour is blended by the
/// screen position's remainder.
/// </summary>
public sealed class SkyGradient
{
    public const int Columns = 12;
    public const int Rows = 37;

    /// <summary>Row 0..31 is the sky, the dome and the horizon colours.</summary>
    public const int SkyRows = 32;
    public const int TintRow = 32;
    public const int SkyRow = 33;
    public const int FogRow = 34;
    public const int CloudRow = 35;
    public const int SunRow = 36;

    private readonly Vector3[] _texels;

    public SkyGradient(ReadOnlySpan<byte> rgba)
    {
        if (rgba.Length != Columns * Rows * 4)
            throw new ArgumentException($"A sky gradient is {Columns} × {Rows} RGBA, not {rgba.Length} bytes.", nameof(rgba));
        _texels = new Vector3[Columns * Rows];
        for (int i = 0; i < _texels.Length; i++)
            _texels[i] = new Vector3(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2]) / 255f;
    }

    /// <summary>The texel at a column (time of day) and row (sky line, tint, sky, fog, cloud or sun).</summary>
    public Vector3 this[int column, int row] => _texels[row * Columns + column];

    /// <summary>
    /// A row at a time of day, blended between the two neighbouring columns.
    /// </summary>
    public Vector3 Sample(int row, float timeOfDay)
    {
        float column = timeOfDay * Columns;
        int x0 = (int)column % Columns;
        int x1 = (x0 + 1) % Columns;
        return Vector3.Lerp(this[x0, row], this[x1, row], column - (int)column);
    }
}
