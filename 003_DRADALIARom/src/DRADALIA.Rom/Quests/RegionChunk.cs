namespace DRADALIA.Rom.Quests;

/// <summary>
/// A map region chunk and its flag.
/// </summary>
/// <param name="Row">The chunk's row.</param>
/// <param name="Column">The chunk's column.</param>
/// <param name="Flag">The chunk's flag.</param>
public sealed record RegionChunk(int Row, int Column, ushort Flag);
