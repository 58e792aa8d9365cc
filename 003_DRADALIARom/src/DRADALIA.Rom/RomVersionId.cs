/*
 * Enumerates the ROM byte orders and the known ROM versions.
 */
namespace DRADALIA.Rom;
using System.Runtime.CompilerServices;



public enum RomByteOrder
{
    BigEndian = 0,
    ByteSwapped = 1,
    LittleEndian = 2,
}

public enum RomVersionId
{
    Na10 = 0,
    Na11 = 1,
    Debug = 2,
}
