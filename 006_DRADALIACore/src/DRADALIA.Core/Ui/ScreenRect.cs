namespace DRADALIA.Core.Ui;

/// <summary>A rectangle on screen, by its edges.</summary>
public readonly record struct ScreenRect(int Left, int Top, int Right, int Bottom);
