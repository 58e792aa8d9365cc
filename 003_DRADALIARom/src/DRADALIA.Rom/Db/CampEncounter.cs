using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Db;

/// <summary>One monster group within a camping encounter.</summary>
public readonly record struct EncounterGroup(ItemId Enemy, byte Min, byte Max);

/// <summary>
/// One camping encounter, read from rows of 8 bytes, SlotsPerTerrain rows per terrain.
/// A row has two monster groups.
/// </summary>
public sealed record CampEncounter(int Terrain, int LevelTier, IReadOnlyList<EncounterGroup> Groups)
{
    public const int LevelTiers = 5;
    public const int SlotsPerTerrain = 10;
    public const int Size = 8;

    internal static IReadOnlyList<CampEncounter> ReadAll(ReadOnlySpan<byte> data)
    {
        var r = new RecordReader(data);
        // Integer division drops a trailing partial row, so 100 bytes give 12 rows.
        var rows = new CampEncounter[data.Length / Size];
        for (int i = 0; i < rows.Length; i++)
            rows[i] = new CampEncounter(i / SlotsPerTerrain, i % SlotsPerTerrain,
                [new EncounterGroup(new ItemId(r.U16Be()), r.U8(), r.U8()),
                 new EncounterGroup(new ItemId(r.U16Be()), r.U8(), r.U8())]);
        return rows;
    }
}
