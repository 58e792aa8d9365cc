namespace DRADALIA.Core.Ui;

/// <summary>A laid-out run of glyphs and the height it takes.</summary>
public sealed record TextRun(IReadOnlyList<PlacedGlyph> Glyphs, int Height);
