/*
 * Immutable VoxelData record tying a script number to a map location.
 */
namespace DRADALIA.Rom.Maps
{
    public sealed record DialogueData(
        int Script,
        (MapSet MapSet, int MapRow, int MapCol) Map,
        ushort RefPoint,
        string Name
    ) : VoxelData;
}
