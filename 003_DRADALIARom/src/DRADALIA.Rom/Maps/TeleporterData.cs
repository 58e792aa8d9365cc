/*
 * Immutable VoxelData record holding a destination map location plus reference points, level
 * values and flag numbers.
 */
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Maps
{
    public sealed record TeleporterData(
        (MapSet, int, int) Destination,
        ushort RefPoint,
        ushort TrapLevel,
        ushort LockLevel,
        ushort CameraRefPoint,
        ushort LockFlag,
        ushort UnlockFlag,
        ushort TrapFlag,
        ushort DisarmFlag,
        ushort SecretFlag,
        ushort SecretLevel,
        string Name
    ) : VoxelData
    {
        /// <summary>
        /// Being const, this value is compiled into every caller that reads it, so changing it
        /// means rebuilding those callers.
        /// </summary>
        public const ushort OwnPosition = 0x7FF8;
    }
}
