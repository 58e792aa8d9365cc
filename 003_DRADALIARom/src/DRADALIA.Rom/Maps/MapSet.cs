/*
 * Gives the seventeen map sets contiguous byte codes 0 through 16, so a map set fits in one byte.
 */
using System.Buffers.Binary;
using DRADALIA.Rom.Graphics;

namespace DRADALIA.Rom.Maps;

/// <summary>
/// Because the enum is backed by byte, stored codes above 16 still cast to it but match no named
/// set.
/// </summary>
public enum MapSet : byte
{
    Overworld        = 0,
    GoblinCamp       = 1,
    PortSaiid        = 2,
    Lighthouse       = 3,
    GwerniaCastle    = 4,
    GwerniaInteriors = 5,
    MiscInteriors    = 6,
    Erromon          = 7,
    Terminor         = 8,
    Barrows          = 9,
    RoogCave         = 10,
    JundarInteriors  = 11,
    EhudUnder        = 12,
    Ugarit           = 13,
    Ugarit2          = 14,
    ChaosIsle        = 15,
    Battlefields     = 16,
}
