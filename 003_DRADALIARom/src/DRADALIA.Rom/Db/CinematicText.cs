using System.IO;
using DRADALIA.Rom.Compression;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Db;

public static class CinematicText
{
    internal static IReadOnlyList<IReadOnlyList<Caption>> Read(
        ReadOnlySpan<byte> index,
        ReadOnlySpan<byte> text)
    {
        // The index is a list of other lists. Each inner list is a scene, and
        // it holds the captions that play in that scene.
        var indexReader = new RecordReader(index);

        var scenes = new IReadOnlyList<Caption>[indexReader.U16Be()];

        for (var s = 0; s < scenes.Length; s++)
        {
            var captionCount = indexReader.U16Be();

            var captions = new Caption[captionCount];

            for (var c = 0; c < captions.Length; c++)
            {
                // Each caption pointer is (u16 offset, u16 size, u16 stored size).
                captions[c] = ReadCaption(text, indexReader.U16Be(), indexReader.U16Be(), indexReader.U16Be());
            }

            scenes[s] = captions;
        }

        return scenes;
    }

    // A caption is two big-endian 16-bit times, then game text.
    private static Caption ReadCaption(ReadOnlySpan<byte> text,
                                       int offset,
                                       int size,
                                       int storedSize)
    {
        if (offset > text.Length - storedSize)
        {
            throw new InvalidDataException(
                $"Caption at 0x{offset:X}+0x{storedSize:X} is outside the cinematic text.");
        }

        if (size < 4)
        {
            throw new InvalidDataException(
                $"Caption at 0x{offset:X} is too short ({size} bytes) for its times.");
        }

        var decompressed = new byte[size];

        var result = Lzo1x.Decompress(text.Slice(offset, storedSize), decompressed);

        if (result.BytesWritten != size)
        {
            throw new DecompressionException(
                $"Caption at 0x{offset:X} decompressed to {result.BytesWritten} bytes, not {size}.");
        }

        var reader = new RecordReader(decompressed);

        // Times are signed.
        var startTime = reader.S16Be();
        var endTime = reader.S16Be();

        var sub = GameText.Decrypt(reader.Bytes(reader.Remaining), 16, 0x103);

        return new Caption(startTime, endTime, sub);
    }
}
