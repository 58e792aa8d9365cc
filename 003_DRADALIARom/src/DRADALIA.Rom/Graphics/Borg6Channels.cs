namespace DRADALIA.Rom.Graphics;

// channelMask bits: bit0..2 rotation (x,y,z), bit3..5 position (x,y,z),
// bit6..8 scale (x,y,z); 0x1FF = all nine.
[Flags]
public enum Borg6Channels : ushort
{
    None      = 0,
    RotationX = 1 << 0,
    RotationY = 1 << 1,
    RotationZ = 1 << 2,
    PositionX = 1 << 3,
    PositionY = 1 << 4,
    PositionZ = 1 << 5,
    ScaleX    = 1 << 6,
    ScaleY    = 1 << 7,
    ScaleZ    = 1 << 8,
    /// <summary>
    /// All is the nine channel bits combined; bits 9 to 15 stay undefined.
    /// </summary>
    All       = 0x1FF,
}
