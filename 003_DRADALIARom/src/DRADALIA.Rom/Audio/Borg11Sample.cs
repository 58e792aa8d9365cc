namespace DRADALIA.Rom.Audio;

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

/// <summary>A Borg11 sound: 16 bytes of header — flags, then the sample data's byte size, the
/// sample count, and the data's offset — then the samples, in big-endian 16-bit (or, when flag 4 is
/// set, 8-bit) PCM.</summary>
public sealed class Borg11Sample
{
    public const int HeaderSize = 0x10;

    private const uint Flag16Bit = 8;     // 1 = 16-bit PCM
    private const uint Flag8Bit = 4;      // 1 = 8-bit PCM; 0 = 16-bit
    private const uint FlagAlways = 16;   // always 1

    private Borg11Sample(short[] samples, bool eightBit)
    {
        Samples = samples;
        EightBit = eightBit;
    }

    public short[] Samples { get; }
    public bool EightBit { get; }

    public static Borg11Sample Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException($"A Borg11 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");

        var flags = BinaryPrimitives.ReadUInt32BigEndian(data);
        var byteSize = BinaryPrimitives.ReadUInt32BigEndian(data[4..]);
        var sampleCount = BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
        var offset = BinaryPrimitives.ReadUInt32BigEndian(data[12..]);

        // 24 is 16 | 8 for 16-bit PCM and 20 is 16 | 4 for 8-bit; any other mix is rejected.
        if (flags is not (24 or 20))
            throw new InvalidDataException($"Unknown Borg11 flags 0x{flags:X}.");
        var eightBit = (flags & Flag8Bit) != 0;
        // The byte size must match the sample count, e.g. 100 16-bit samples are 200 bytes and 100
        // 8-bit ones are 100.
        if ((int)sampleCount * (eightBit ? 1 : 2) != (int)byteSize)
            throw new InvalidDataException($"A Borg11 of {sampleCount} {(eightBit ? 8 : 16)}-bit samples isn't {byteSize} bytes.");
        // The data must start right after the 16-byte header and end within the input. This keeps
        // the slice below in bounds.
        if (offset != FlagAlways || offset + byteSize > data.Length)
            throw new InvalidDataException($"The Borg11's {byteSize} bytes at 0x{offset:X} overrun its 0x{data.Length:X} bytes.");

        var pcm = data.Slice((int)offset, (int)byteSize);
        // A sample count of zero gives an empty array.
        var samples = new short[(int)sampleCount];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = eightBit
                ? (short)(pcm[i] << 8)          // signed 8-bit
                : BinaryPrimitives.ReadInt16BigEndian(pcm[(i * 2)..]);
        return new Borg11Sample(samples, eightBit);
    }
}
