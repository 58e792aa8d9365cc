/*
 * Parses a game-state funnel blob into a record by reading its big-endian header and then the
 * flags and inputs in sequence. The stored offsets are only checked, never used to seek, so the
 * layout must be packed: header, then flags, then inputs.
 */
using System.Buffers.Binary;

namespace DRADALIA.Rom.Db;

/// <summary>The game-state funnel table: a 32-byte header with the flag and
/// input counts and offsets, then 8-byte flag definitions and big-endian
/// 16-bit inputs.</summary>
public sealed record GameStateFunnelTable(
    ushort BitFlagCount, ushort Unk06, uint Unk1C, IReadOnlyList<FlagDefinition> Flags, IReadOnlyList<ushort> Inputs)
{
    const int HeaderSize = 32, FlagSize = 8;

    internal static GameStateFunnelTable Read(ReadOnlySpan<byte> data)
    {
        var r = new RecordReader(data);
        var flagCount = r.U16Be();
        var inputCount = r.U16Be();
        var bitFlags = r.U16Be();
        var unk06 = r.U16Be();
        var flagOffset = r.U32Be();
        var inputOffset = r.U32Be();
        // Words at 0x10, 0x14 and 0x18 must be zero.
        for (var i = 0; i < 3; i++) if (r.U32Be() != 0) throw new InvalidDataException($"GameStateFunnel header word {0x10 + i * 4:X2} isn't zero.");
        var unk1C = r.U32Be();
        // For example, five flags need an input offset of 32 + 5 × 8 = 72 (0x48).
        if (flagOffset != HeaderSize || inputOffset != HeaderSize + flagCount * FlagSize)
            throw new InvalidDataException($"GameStateFunnel offsets 0x{flagOffset:X}/0x{inputOffset:X} don't follow its {flagCount} flags.");
        // The bit-flag count may equal the flag count but not exceed it.
        if (bitFlags > flagCount) throw new InvalidDataException($"GameStateFunnel has {bitFlags} bit flags but only {flagCount} flags.");

        var flags = new FlagDefinition[flagCount];
        for (var i = 0; i < flags.Length; i++)
            flags[i] = new FlagDefinition(r.U16Be(), r.U16Be(), (FlagKind)r.U8(), (FlagOp)r.U8(), r.U8(), r.U8());
        var inputs = new ushort[inputCount];
        for (var i = 0; i < inputs.Length; i++) inputs[i] = r.U16Be();
        return new GameStateFunnelTable(bitFlags, unk06, unk1C, flags, inputs);
    }
}
