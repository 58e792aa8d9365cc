using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>A plain filled rectangle on the HUD, in screen pixels.</summary>
public readonly record struct HudFill(int X, int Y, int Width, int Height, Rgba Color);
