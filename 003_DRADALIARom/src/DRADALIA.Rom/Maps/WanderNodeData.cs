using System.Collections.Generic;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Maps;

/// <summary>
/// Predator wander node — immutable, per-asset.
/// Carries radius, scatter, chance, wait, flags, and next-node links
/// for creature spawn point triggers.
/// </summary>
public sealed record WanderNodeData(
    float Radius,
    float Scatter,
    float Chance,
    ushort Wait,
    WanderFlags WanderFlags,
    IReadOnlyList<ushort> Next
) : VoxelData;
