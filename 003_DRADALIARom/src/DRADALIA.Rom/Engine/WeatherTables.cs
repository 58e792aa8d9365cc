namespace DRADALIA.Rom.Engine;

/// <summary>
/// The weather/terrain tables: per-season precipitation codes, per-terrain
/// precipitation codes and a float scale per terrain.
/// </summary>
/// <param name="Seasons">Precipitation code per season, each an index into the precipitation materials.</param>
/// <param name="Terrains">Precipitation code per terrain, each an index into the precipitation materials or -1.</param>
/// <param name="Scales">A float scale per terrain.</param>
public sealed record WeatherTables(
    IReadOnlyList<int> Seasons,
    IReadOnlyList<int> Terrains,
    IReadOnlyList<float> Scales)
{
    /// <summary>The season count in the season table.</summary>
    public const int SeasonCount = 6;

    /// <summary>Reads the weather tables.</summary>
    public static WeatherTables Read(RomImage rom)
    {
        var seasons = rom.Table(CodeTable.SeasonPrecipitation).ToArray();
        var terrains = rom.Table(CodeTable.TerrainPrecipitation).ToArray();
        return new WeatherTables(
            [.. seasons.Take(SeasonCount).Select(b => (int)b)],
            [.. terrains.Select(b => (int)(sbyte)b)],
            Be.F32s(rom.Table(CodeTable.TerrainPrecipitationScale)));
    }
}
