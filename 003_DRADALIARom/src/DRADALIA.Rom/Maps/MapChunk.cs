using System.Globalization;
using System.Numerics;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Maps;

/// <summary>One entry of the world-position grid: a cell and the streams it loads.</summary>
public sealed record MapChunk(MapSet Set, int Row, int Column, int Scene, int AltScene, int Collision, int Terrain)
{
    /// <summary>The cell, as the game names it (A through Z across the rows).</summary>
    public string Name => Row is >= 1 and <= 26
        ? $"{(char)('A' + Row - 1)}{Column.ToString("D2", CultureInfo.InvariantCulture)}"
        : $"{Row},{Column}";

    /// <summary>
    /// Prints the set and cell, e.g. row 3, column 12 gives "C12". Rows outside 1 to 26 fall back
    /// to "row,column", e.g. "30,4".
    /// </summary>
    public override string ToString() => $"{Set} {Name}";
}

// The grid geometry of each map set: cell sizes, chunk origins, and spawn points.
public static class MapSets
{
    /// <summary>A chunk's cell size, in the map set's model space.</summary>
    public static float CellSize(MapSet set) => set switch
    {
        MapSet.MiscInteriors => 500,
        MapSet.Erromon => 30,
        MapSet.Terminor => 200,
        MapSet.Barrows => 25,
        MapSet.EhudUnder => 1000,
        MapSet.Battlefields => 150,
        _ => 100
    };

    /// <summary>The marked points a set's maps place anyone at, reading the grid as needed.</summary>
    public static IReadOnlyList<SpawnPoint>? Spawns(MapSet set, IReadOnlyList<MapChunk> chunks) => set switch
    {
        MapSet.Overworld => [new(0, 9, 8, new(16, 62))],
        MapSet.MiscInteriors =>
        [
            new(0, 5, 3, new(5.9f, 3)),
            new(1, 1, 1, new(5, 5))
        ],
        MapSet.Erromon => [new(0, 1, 15, new(8 + 5, 20 + 5))],
        MapSet.Barrows => [new(0, 4, 1, new(5 + 5, 5 + 5))],
        MapSet.JundarInteriors => [new(0, 1, 1, new(11 + 5, 10 + 5))],
        MapSet.EhudUnder => [new(0, 17, 1, new(5, 5))],
        MapSet.Ugarit => [new(0, 13, 5, new(10, 2 * 40 + 2))],
        // One spawn per battle stage.
        MapSet.Battlefields =>
        [
            .. chunks.Where(c => c.Set == set).Select((c, i) =>
                new SpawnPoint(i, c.Row, c.Column, new(20, 20)))
        ],
        _ => null
    };

    /// <summary>A chunk's place within the set's model space: its grid position times the cell size.</summary>
    public static Vector3 ChunkOrigin(MapChunk chunk) => new Vector3(chunk.Row, 0, chunk.Column) * CellSize(chunk.Set);
}
