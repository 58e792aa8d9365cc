using System;
using System.IO;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// The engine's code, where the level tables and cinematics live.
/// </summary>
internal static class CodeSegment
{
    private const uint Vram = 0x80000400;
    private const int Rom = 0x1000;

    /// The code's address in the ROM, and its address when running.
    public const int RomBase = Rom;
    public const uint RamBase = Vram;

    public static int RomOffset(uint address)
    {
        if (address is < Vram or >= Vram + 1024 * 1024)
            throw new InvalidDataException($"0x{address:X8} isn't in the code segment.");
        return unchecked((int) (address - Vram) + Rom);
    }

    public static ReadOnlySpan<byte> At(RomImage rom, uint address) =>
        rom.Data.Slice(RomOffset(address));

    /// A colour at <paramref name="at"/> in the code's own layout.
    public static Rgba Colour(ReadOnlySpan<byte> data, int at) =>
        new Rgba(data[at], data[at + 1], data[at + 2], data[at + 3]);
}
