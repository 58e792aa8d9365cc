using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Maps;

/// <summary>
/// Container predicate data — immutable, per-asset.
/// Carries open-close flags, explosion flags, trap level,
/// item reference, and range for container/loot triggers.
/// </summary>
public sealed record ContainerData(
    ushort OpenFlag,
    ushort ExplodeFlag,
    ushort TrapLevel,
    ItemId Loot,
    ushort Kind,
    ushort LockLevel,
    ushort Gold,
    ItemId Item,
    float Reach
) : VoxelData;
