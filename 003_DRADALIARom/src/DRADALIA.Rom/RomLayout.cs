/*
 * Gives where the data sits in one ROM image: four offsets every layout must set when it is built,
 * and three lookup tables of ranges that stay empty unless set.
 */
using System.Collections.Generic;

namespace DRADALIA.Rom;

/// <summary>Per-ROM-version layout.</summary>
public sealed record RomLayout
{
    public required int BorgArchive { get; init; }
    /// <summary>
    /// BorgArchive.Open requires BorgList minus BorgArchive to equal the archive size in the list's
    /// header, so the list must directly follow the archive.
    /// </summary>
    public required int BorgList { get; init; }
    public required int DbBlock { get; init; }
    public required int MapChunkLists { get; init; }

    public IReadOnlyDictionary<RomStringTable, RomRange> StringTables { get; init; }
        = new Dictionary<RomStringTable, RomRange>();
    public IReadOnlyDictionary<DbTable, RomRange> DbTables { get; init; }
        = new Dictionary<DbTable, RomRange>();
    public IReadOnlyDictionary<CodeTable, RomRange> CodeTables { get; init; }
        = new Dictionary<CodeTable, RomRange>();
}
