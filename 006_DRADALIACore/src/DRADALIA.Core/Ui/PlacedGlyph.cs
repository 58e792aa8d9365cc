namespace DRADALIA.Core.Ui;

using DRADALIA.Plugins.Records;

/// <summary>One glyph placed on screen, with its source cell in the font sheet and its colour.</summary>
public readonly record struct PlacedGlyph(int X, int Y, int SourceX, int SourceY, int Width, int Height, Rgba Color);
