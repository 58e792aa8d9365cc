/*
 * Command opcodes, transform flags and transform operation codes for scene data.
 */
using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

public enum Borg5Opcode : byte
{
    LoadTexture = 0x01,
    Matrix      = 0x02,
    LoadModel   = 0x04,
    Draw        = 0x05,
}

[Flags]
public enum Borg5TransformFlags : ushort
{
    None      = 0,
    /// <summary>
    /// Both named flags sit in the high byte, and the low byte has no members.
    /// </summary>
    Root      = 0x100,
    Billboard = 0x200,
}

public enum Borg5TransformOp : byte
{
    PivotRotate = 0x01,
    Direction   = 0x03,
    LookAt      = 0x04,
}
