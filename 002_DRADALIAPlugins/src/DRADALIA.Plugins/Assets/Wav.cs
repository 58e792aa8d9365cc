/*
 * Writes and reads the canonical PCM WAV layout with a 44-byte header for 16-bit samples. Encode
 * builds a mono file in one pass. EncodeStereo reuses Encode and patches the three header fields
 * that depend on the channel count. Decode walks the RIFF chunks in order, accepts only mono
 * 16-bit PCM, and returns the samples of the first data chunk after a format chunk.
 */
using System.Buffers.Binary;
using System.Text;

namespace DRADALIA.Plugins.Assets;

/// <summary>
/// A mono 16-bit PCM WAV, read and written in a few lines.</summary>
public static class Wav
{
    /// <summary>The samples as a mono 16-bit PCM WAV.</summary>
    public static byte[] Encode(ReadOnlySpan<short> samples, int rate)
    {
        // Data size in bytes, two per sample: 1000 samples give 2000 bytes, a 2044-byte file and a
        // RIFF size of 2036, which is the file length less its 8-byte RIFF header.
        var data = samples.Length * 2;
        var bytes = new byte[44 + data];
        var span = bytes.AsSpan();
        Encoding.ASCII.GetBytes("RIFF".AsSpan(), span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + data);
        Encoding.ASCII.GetBytes("WAVEfmt ".AsSpan(), span[8..]);
        // A 16-byte fmt chunk: format 1 (PCM), 1 channel, the rate, a byte rate of rate * 2, a
        // block align of 2 and 16 bits per sample.
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], rate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        Encoding.ASCII.GetBytes("data".AsSpan(), span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], data);
        for (var i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], samples[i]);
        return bytes;
    }

    /// <summary>As <see cref="Encode"/>, for the stereo tracks: the
    /// same header with two channels, the way a WAV writes them
    /// interleaved.</summary>
    public static byte[] EncodeStereo(ReadOnlySpan<short> interleaved, int rate)
    {
        // The interleaved span counts both channels, so Encode's data size is already right: 100
        // stereo frames are 200 shorts and 400 bytes. Only channels, byte rate and block align
        // change.
        var bytes = Encode(interleaved, rate);
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 2);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], rate * 4);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 4);
        return bytes;
    }

    /// <summary>The samples of a mono 16-bit PCM WAV.  Chunks are
    /// walked rather than assumed: a writer is free to add one.</summary>
    public static short[] Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 12 || !bytes[..4].SequenceEqual("RIFF"u8) || !bytes[8..12].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a WAV file.");
        var format = false;
        var at = 12;
        while (at + 8 <= bytes.Length)
        {
            var id = bytes.Slice(at, 4);
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 4)..]);
            // A negative length or a chunk reaching past the end is rejected before any slice is
            // taken.
            if (length < 0 || at + 8 + length > bytes.Length) throw new InvalidDataException("A WAV chunk overruns the file.");
            var content = bytes.Slice(at + 8, length);
            if (id.SequenceEqual("fmt "u8))
            {
                // Checks format tag 1, one channel, and 16 bits per sample at offset 14; the
                // sample rate is not read.
                if (length < 16 || BinaryPrimitives.ReadInt16LittleEndian(content) != 1
                    || BinaryPrimitives.ReadInt16LittleEndian(content[2..]) != 1
                    || BinaryPrimitives.ReadInt16LittleEndian(content[14..]) != 16)
                    throw new InvalidDataException("A sample must be mono 16-bit PCM.");
                format = true;
            }
            else if (id.SequenceEqual("data"u8))
            {
                if (!format) throw new InvalidDataException("The WAV's data comes before its format.");
                // Halving drops an odd trailing byte.
                var samples = new short[length / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(content[(i * 2)..]);
                return samples;
            }
            // RIFF pads odd-length chunks to an even size, so a 5-byte chunk moves the cursor 14
            // bytes.
            at += 8 + length + (length & 1);
        }
        // Reached when the chunks run out, or the padding carries the cursor past the end, before
        // any data chunk.
        throw new InvalidDataException("The WAV has no data.");
    }
}
