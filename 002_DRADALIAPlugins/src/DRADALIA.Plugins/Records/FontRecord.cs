using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// fonts.json entry. A font is a sprite of <paramref name="Rows"/> x <paramref name="Columns"/>
/// glyph cells of <paramref name="CellWidth"/> x <paramref name="CellHeight"/> pixels.
/// <paramref name="Glyphs"/> maps strings to 0-based cell indices;
/// <paramref name="Widths"/> holds the per-glyph widths.
/// </summary>
public sealed record FontRecord(
    RecordId Id,
    RecordId Image,
    int Rows,
    int Columns,
    int CellWidth,
    int CellHeight,
    IReadOnlyList<int> Widths,
    IReadOnlyDictionary<string, int> Glyphs,
    IReadOnlyDictionary<string, Rgba>? ButtonColors = null);
