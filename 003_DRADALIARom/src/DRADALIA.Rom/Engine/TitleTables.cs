namespace DRADALIA.Rom.Engine;

/// <summary>The tables of the opening's fly-through.</summary>
public static class TitleTables
{
    /// <summary>
    /// Each entry is five big-endian words.
    /// </summary>
    private const int EntrySize = 20;

    /// <summary>The PAK sequence the fly-through's frames belong to.</summary>
    public const int PakSequence = 4;

    /// <summary>The sequences the opening's fly-through runs, in PAK sequence 4's frames.</summary>
    public static System.Collections.Generic.IReadOnlyList<Flycam> ReadFlycams(RomImage rom)
    {
        var table = rom.Table(CodeTable.FlycamSequences);
        // A trailing partial entry means the table's range is wrong.
        if (table.Length % EntrySize != 0) { throw new System.IO.InvalidDataException($"The fly-through table is {table.Length} bytes, not a whole number of entries."); }
        var flycams = new System.Collections.Generic.List<Flycam>();
        for (var at = 0; at < table.Length; at += EntrySize)
        {
            // Fields 1 to 4 are words whose high halfword must be zero.
            for (var field = 1; field < 5; field++) { if (Be.U16(table, at + field * 4) != 0) { throw new System.IO.InvalidDataException($"A fly-through's field {field} is over 16 bits."); } }
            // Only word 0 is read whole. The rest are low halfwords: offset 6 is word 1, 10 is
            // word 2, 14 is word 3 and 18 is word 4. The origin comes from words 1 and 2, the end
            // from words 3 and 4.
            flycams.Add(new Flycam(
                Animation: (int)Be.U32(table, at),
                Row: (int)Be.U16(table, at + 14),
                Column: (int)Be.U16(table, at + 18),
                OriginRow: (int)Be.U16(table, at + 6),
                OriginColumn: (int)Be.U16(table, at + 10)));
        }
        return flycams;
    }
}

/// <param name="Animation">Which of the sequence's animations shows through it.</param>
/// <param name="Row">The row of the ground map it ends at.</param>
/// <param name="Column">The column of the ground map it ends at.</param>
/// <param name="OriginRow">
/// The row its fly-through starts from.
/// </param>
/// <param name="OriginColumn">
/// The column its fly-through starts from.
/// </param>
public sealed record Flycam(int Animation, int Row, int Column, int OriginRow, int OriginColumn);
