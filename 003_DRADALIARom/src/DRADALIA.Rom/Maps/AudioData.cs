using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Maps;

/// <summary>
/// Audio predicate data — immutable, per-asset.
/// Carries sequence index, volume, loop timing, and sound flags
/// for volume zones trigger volumes.
/// </summary>
public sealed record AudioData(
    int Sequence,
    float Volume,
    float MinWait,
    float MaxWait,
    SoundFlags AudioFlags
) : VoxelData;
