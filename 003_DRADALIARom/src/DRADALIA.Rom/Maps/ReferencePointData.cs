/*
 * Immutable VoxelData record pairing a numeric ID and name with a facing vector.
 */
using System.Numerics;

namespace DRADALIA.Rom.Maps
{
    public sealed record ReferencePointData(
        ushort Id, 
        string Name, 
        Vector3 Facing
    ) : VoxelData;
}
