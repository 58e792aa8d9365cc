using DRADALIA.Rom;

namespace DRADALIA.Rom.Maps;

/// <summary>The world-position grid, read from the ROM's chunk lists.</summary>
public static class MapChunks
{
    /// <summary>
    /// Six big-endian 16-bit fields in record order: row, column, scene, alt scene, collision,
    /// terrain.
    /// </summary>
    private const int EntrySize = 12;

    /// <summary>
    /// Reads the grid: each map set's cells and the streams to load in each, set by set in
    /// the map sets' order. Each set's list ends at an all-zero entry.
    /// </summary>
    public static IReadOnlyList<MapChunk> Read(RomImage rom)
    {
        ReadOnlySpan<byte> data = rom.Data;
        int position = rom.Layout.MapChunkLists;
        var chunks = new List<MapChunk>();
        // Lists sit back to back in enum order, so the position carries over from one set to the
        // next.
        foreach (MapSet set in Enum.GetValues<MapSet>())
        {
            while (true)
            {
                // Checked before slicing, so a truncated ROM raises InvalidDataException.
                if (position + EntrySize > data.Length)
                    throw new InvalidDataException($"The {set} chunk list runs off the end of the ROM.");
                ReadOnlySpan<byte> entry = data.Slice(position, EntrySize);
                position += EntrySize;
                // The terminator has already been stepped over, so the next set starts just after
                // it.
                if (!entry.ContainsAnyExcept((byte)0))
                    break;
                chunks.Add(new MapChunk(set,
                    Be.U16(entry, 0), Be.U16(entry, 2), Be.U16(entry, 4),
                    Be.U16(entry, 6), Be.U16(entry, 8), Be.U16(entry, 10)));
            }
        }
        return chunks;
    }
}
