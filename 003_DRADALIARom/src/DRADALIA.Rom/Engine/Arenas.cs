/*
 * Maps a terrain number to its arena ranges; several terrains share ranges, and terrains outside 0
 * to 27 get an empty list.
 */
using System.Collections.Generic;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

public static class Arenas
{
    /// <summary>
    /// Terrains 20 to 22 get two ranges: 20, for example, gives terrain 0's (6, 7) plus terrain
    /// 19's (8, 11).
    /// </summary>
    public static IReadOnlyList<ArenaRange> ForTerrain(int terrain) => terrain switch
    {
        0 or 7 => [new(6, 7)],
        1 or 24 => [new(2, 3)],
        2 => [new(0, 1)],
        3 or 27 => [new(14, 15)],
        4 => [new(19, 19)],
        5 or 17 => [new(4, 5)],
        6 => [new(18, 18)],
        8 => [new(12, 13)],
        9 => [new(17, 17)],
        10 => [new(16, 16)],
        11 => [new(23, 23)],
        12 => [new(22, 22)],
        13 or 25 => [new(27, 27)],
        14 => [new(24, 24)],
        15 => [new(25, 25)],
        16 => [new(26, 26)],
        18 => [new(20, 20)],
        19 or 23 or 26 => [new(8, 11)],
        20 => [new(6, 7), new(8, 11)],
        21 => [new(2, 3), new(8, 11)],
        22 => [new(0, 1), new(8, 11)],
        _ => [],
    };
}
