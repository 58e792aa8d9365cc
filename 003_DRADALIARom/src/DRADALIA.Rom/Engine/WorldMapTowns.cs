namespace DRADALIA.Rom.Engine;

/// <summary>One town on the world map.</summary>
/// <param name="Image">Which of the town images to draw.</param>
/// <param name="X">X coordinate on the world map.</param>
/// <param name="Y">Y coordinate on the world map.</param>
public sealed record WorldMapTown(int Image, int X, int Y);

/// <summary>The world map towns.</summary>
public static class WorldMapTowns
{
    /// <summary>
    /// Each entry holds the image, X and Y, two bytes each, at offsets 0, 2 and 4.
    /// </summary>
    private const int EntrySize = 6;

    /// <summary>Reads the town list.</summary>
    public static IReadOnlyList<WorldMapTown> Read(RomImage rom)
    {
        var data = rom.Table(CodeTable.WorldMapTowns);
        // Leftover bytes short of a full entry are ignored, so a 20-byte table gives 3 towns.
        var towns = new WorldMapTown[data.Length / EntrySize];
        for (var i = 0; i < towns.Length; i++)
        {
            var offset = i * EntrySize;
            towns[i] = new WorldMapTown(Be.U16(data, offset), Be.S16(data, offset + 2), Be.S16(data, offset + 4));
        }

        return towns;
    }
}
