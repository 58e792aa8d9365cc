namespace DRADALIA.Rom.Engine;

/// <summary>One FontData layer (ini_font_data): its image and glyph-grid size.</summary>
public sealed record FontFace(int Image, int Rows, int Columns);
