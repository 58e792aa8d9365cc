/*
 * Parses a big-endian actor blob into a read-only state machine. A 12-byte header gives the root
 * transform, the state count and the starting state; then comes a table of 12-byte state entries,
 * and each entry points to its own run of 4-byte branch records anywhere in the data. Every field
 * is checked as it is read, and any bad value throws InvalidDataException. Parse also tracks the
 * farthest byte any table reaches, so it can reject data that is too short or has too much left
 * over.
 */
using System.Buffers.Binary;

namespace DRADALIA.Rom.Graphics;

public sealed class Borg7Actor
{
    private const int HeaderSize = 0x0C;
    private const int StateSize = 0x0C;
    private const int BranchSize = 4;
    private const ushort InitialFlag = 1;
    private const byte InterruptFlag = 1;

    private Borg7Actor(int rootTransform, int initialState, Borg7State[] states)
    {
        RootTransform = rootTransform;
        InitialState = initialState;
        States = states;
    }

    public int RootTransform { get; }
    public int InitialState { get; }
    public IReadOnlyList<Borg7State> States { get; }

    public static Borg7Actor Parse(byte[] data)
    {
        // The header is three 32-bit values: the root transform at offset 0, the state count at 4
        // and the initial state at 8; the state count must be at least 1 and must cover the
        // initial state.
        int transform = I32(0), stateCount = I32(4), initialState = I32(8);
        if (stateCount < 1 || initialState < 0 || initialState >= stateCount)
            throw new InvalidDataException($"The Borg7 starts in state {initialState} of {stateCount}.");

        // This starts at the end of the state table and grows to cover every branch run; for 2
        // states it is 0x0C + 2 * 0x0C = 0x24.
        int end = HeaderSize + stateCount * StateSize;
        var states = new Borg7State[stateCount];
        for (int s = 0; s < stateCount; s++)
        {
            var entry = Be.Slice(data, HeaderSize + s * StateSize, StateSize, "Borg7");
            int beginning = BinaryPrimitives.ReadInt32BigEndian(entry);
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(entry.Slice(4));
            ushort branch_count = BinaryPrimitives.ReadUInt16BigEndian(entry.Slice(6));
            int branches_at = BinaryPrimitives.ReadInt32BigEndian(entry.Slice(8));
            // Only bit 0, which marks an initial state, may be set; any other bit throws.
            if ((flags & ~InitialFlag) != 0) throw new InvalidDataException($"State {s} has unknown flags 0x{flags:X}.");

            var branches = new Borg7Branch[branch_count];
            ReadOnlySpan<byte> raw = Be.Slice(data, branches_at, branch_count * BranchSize, "Borg7");
            for (int b = 0; b < branch_count; b++)
            {
                byte opcode = raw[b * 4], chance = raw[b * 4 + 1], flag = raw[b * 4 + 2], destination = raw[b * 4 + 3];
                if ((flag & ~InterruptFlag) != 0)
                    throw new InvalidDataException($"Branch {b} of state {s} has unknown flags 0x{flag:X}.");
                if (destination >= stateCount)
                    throw new InvalidDataException($"Branch {b} of state {s} goes to state {destination} of {stateCount}.");
                // A chance must lie from 1 to 100; zero is rejected as well as anything above 100.
                if (chance is > 100 or 0) throw new InvalidDataException($"Branch {b} of state {s} has a chance of {chance}.");
                branches[b] = new(opcode, chance, (flag & InterruptFlag) != 0, destination);
            }
            end = Math.Max(end, branches_at + branch_count * BranchSize);
            states[s] = new(beginning, (flags & InitialFlag) != 0, branches);
        }

        // Up to 7 trailing bytes are allowed. For example, if a branch run at 0x30 holds 3
        // records, end becomes 0x3C, so data of 0x40 bytes leaves 4 bytes and passes, while 0x44
        // bytes leaves 8 and throws.
        int slack = data.Length - end;
        if (slack is < 0 or >= 8)
            throw new InvalidDataException($"The actor's data ends at 0x{end:X}, but the Borg7 is 0x{data.Length:X} bytes.");

        return new(transform, initialState, states);

        int I32(int offset) => Be.S32(Be.Slice(data, offset, 4, "Borg7"), 0);
    }
}
