using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

/// <summary>
/// The map set's music: the song that a chunk plays on its floor.
/// </summary>
public static class MapMusic
{
    /// <summary>The song the chunk plays on its floor, or <c>null</c> for none.</summary>
    public static RecordId? For(MapSetRecord set, ChunkEntry? chunk, IRandom random)
    {
        // The chunk's own track when it has one, else the set's song list at random.
        return chunk?.Music ?? (set.Music is { Count: > 0 } songs ? songs[(int)random.Below((uint)songs.Count)] : null);
    }
}
