using System.Buffers.Binary;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// The chart of what map objects remember, as the game keeps it: 19 entries of 12 bytes, each the
/// object's index, a byte saying the entry is used, its lifetime, map set, row and column, the
/// kind of memory and its value.
/// </summary>
public sealed class PakChart
{
    public const int Entries = 19;
    public const int EntrySize = 12;
    public const int Size = Entries * EntrySize;

    private PakChart(IReadOnlyList<CheckpointMemory> used) => Used = used;

    /// <summary>The entries in use, in chart order.</summary>
    public IReadOnlyList<CheckpointMemory> Used { get; }

    public static PakChart Of(IReadOnlyList<CheckpointMemory> memories) => memories.Count <= Entries
        ? new PakChart(memories)
        : throw new InvalidDataException($"The chart keeps {Entries} memories, not {memories.Count}.");

    internal static PakChart Read(ReadOnlySpan<byte> b)
    {
        var used = new List<CheckpointMemory>();
        for (int at = 0; at < Size; at += EntrySize)
            if (b[at + 2] != 0)
                used.Add(new(BinaryPrimitives.ReadInt16BigEndian(b[at..]), b[at + 3], b[at + 4], b[at + 5], b[at + 6], b[at + 7],
                    BinaryPrimitives.ReadUInt32BigEndian(b[(at + 8)..])));
        return new PakChart(used);
    }

    internal void Write(Span<byte> b)
    {
        b[..Size].Clear();
        for (int i = 0; i < Used.Count; i++)
        {
            var m = Used[i];
            var entry = b.Slice(i * EntrySize, EntrySize);
            BinaryPrimitives.WriteInt16BigEndian(entry, (short)m.Index);
            entry[2] = 1;
            (entry[3], entry[4], entry[5], entry[6], entry[7]) = ((byte)m.Lifetime, (byte)m.MapSet, (byte)m.Row, (byte)m.Column, (byte)m.Type);
            BinaryPrimitives.WriteUInt32BigEndian(entry[8..], m.Value);
        }
    }
}
