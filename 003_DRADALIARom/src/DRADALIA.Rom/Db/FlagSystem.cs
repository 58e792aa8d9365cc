/*
 * Two byte-sized enums list flag kinds and flag operations, each ending with an Invalid value.
 */
namespace DRADALIA.Rom.Db;

using System.Buffers.Binary;

public enum FlagKind : byte
{
    Logic = 0,
    Value = 1,
    Count = 2,
    Bit = 3,
    Invalid = 4,
}

public enum FlagOp : byte
{
    And = 0,
    Or = 1,
    Xor = 2,
    Not = 3,
    Mask = 4,
    Equal = 5,
    Greater = 6,
    Less = 7,
    NotEqual = 8,
    Invalid = 9,
}
