namespace DRADALIA.Rom.Quests;

/// <summary>
/// One piece of the world map and the flag that shows it.
/// </summary>
/// <param name="Flag">The flag that shows the piece.</param>
/// <param name="Image">The image the piece is at.</param>
/// <param name="X">The X coordinate the piece is at.</param>
/// <param name="Y">The Y coordinate the piece is at.</param>
public sealed record WorldMapPiece(ushort Flag, int Image, int X, int Y);
