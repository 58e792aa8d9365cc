namespace DRADALIA.Rom.Audio;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

/// <summary>One of a Borg12's instruments: which sample it plays, and — when it loops forever —
/// where its loop starts and ends.</summary>
public readonly record struct Borg12Instrument(int Sample, int? LoopStart, int? LoopEnd);

/// <summary>A Borg12 song: a header, the instruments it points at, and one event stream shared
/// by all of its tracks. The stream is a tagged event list: a wait, or a tag byte whose bits say
/// which bytes follow it.</summary>
public sealed class Borg12Sequence
{
    // A header of eight big-endian fullwords, then the 16-byte instruments and the stream.
    private const int HeaderSize = 0x20;
    private const int InstrumentSize = 0x10;

    private Borg12Sequence(int tracks, Borg12Instrument[] instruments, byte[] stream, int loopPosition)
    {
        Tracks = tracks;
        Instruments = instruments;
        Stream = stream;
        LoopPosition = loopPosition;
    }

    public int Tracks { get; }
    public IReadOnlyList<Borg12Instrument> Instruments { get; }
    public byte[] Stream { get; }
    public int LoopPosition { get; }

    // frequency = base[relative >> 14] + ((relative & 0x3FFF) << (relative >> 14)).
    private static readonly int[] PitchBase = [0, 0x4000, 0xC000, 0x1C000];

    public static Borg12Sequence Parse(byte[] data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException($"A Borg12 is at least 0x{HeaderSize:X} bytes, not {data.Length}.");
        // The checked cast throws OverflowException on any fullword of 0x80000000 or more, so no
        // header field reaches the checks below as a negative number.
        int U(int at) => checked((int)Be.U32(data, at));

        int fileSize = U(0);
        var tracks = U(8);
        var instruments = U(12);
        var streamLength = U(16);
        var loopPosition = U(20);
        var instrumentList = U(24);
        var stream = U(28);

        // The definition's own size fields let us catch a sequence we'd otherwise walk off the
        // end of — a disagreement means we misread the layout.
        if (tracks is < 1 or > 0x20 || instruments < 1)
            throw new InvalidDataException($"A Borg12 of {tracks} tracks and {instruments} instruments.");
        // The instruments must start right after the header, and the stream after all of them. For
        // example, 3 instruments put the stream at 0x50 or later.
        if (instrumentList != HeaderSize || stream < instrumentList + instruments * InstrumentSize)
            throw new InvalidDataException($"The Borg12's instruments at 0x{instrumentList:X} and stream at 0x{stream:X} overlap.");
        // The sample list is one fullword per instrument and sits at fileSize, just past the
        // definition.
        if (stream + streamLength > fileSize || fileSize + instruments * 4 > data.Length)
            throw new InvalidDataException($"The Borg12's stream and sample list overrun its 0x{data.Length:X} bytes.");
        if (loopPosition >= streamLength)
            throw new InvalidDataException($"The Borg12 loops to 0x{loopPosition:X}, past its 0x{streamLength:X}-byte stream.");

        var list = new Borg12Instrument[instruments];
        for (var i = 0; i < instruments; i++)
        {
            var at = instrumentList + i * InstrumentSize;
            var repeats = data[at + 15] switch
            {
                0xFF => true,   // loops forever
                0x00 => false,
                var x => throw new InvalidDataException($"Instrument {i} loops {x} times; only 0 and forever are known."),
            };
            // Only a looping instrument takes its loop start and end, from offsets 4 and 8 of its
            // entry.
            list[i] = repeats
                ? new Borg12Instrument(U(fileSize + i * 4), U(at + 4), U(at + 8))
                : new Borg12Instrument(U(fileSize + i * 4), null, null);
        }

        return new Borg12Sequence(tracks, list, data[stream..(stream + streamLength)], loopPosition);
    }

    /// <summary>Every note event, as <c>(instrument, pitch)</c>.</summary>
    public IEnumerable<(int Instrument, int Note)> Notes()
        => Events().Where(e => (e.Tag & 0x02) != 0).Select(e => (e.Instrument, e.Pitch));

    /// <summary>
    /// This gives the first tag of each track that has an event, in track order.
    /// </summary>
    public IEnumerable<byte> FirstEvents()
        => Events().GroupBy(e => e.Track).OrderBy(g => g.Key).Select(g => g.First().Tag);

    private IEnumerable<(int Track, byte Tag, int Instrument, int Pitch)> Events()
    {
        var waits = new int[Tracks];
        var pitch = new int[Tracks];
        var instrument = new int[Tracks];
        var at = 0;

        // The tracks read in turn from the one stream. A waiting track takes no byte that round,
        // and every other track takes one event.
        while (at < Stream.Length)
        {
            for (var t = 0; t < Tracks; t++)
            {
                if (waits[t] != 0) { waits[t]--; continue; }

                var tag = Stream[at++];
                // A wait tag covers this round plus (tag & 0x7F) + 1 more. For example, 0x82 keeps
                // the track quiet for three more rounds.
                if ((tag & 0x80) != 0) { waits[t] = (tag & 0x7F) + 1; continue; }   // wait

                if ((tag & 0x40) != 0)
                {
                    var v = Stream[at] | (Stream[at + 1] << 8);
                    at += 2;
                    // For example, v = 0x4001 gives PitchBase[1] + (1 << 1) = 0x4002.
                    pitch[t] = PitchBase[v >> 14] + ((v & 0x3FFF) << (v >> 14));
                }
                // Bits 5 and 4 each stand for one byte that is skipped without being read. Bit 2
                // below does the same.
                at += (tag >> 5 & 1) + (tag >> 4 & 1);
                if ((tag & 0x08) != 0) instrument[t] = Stream[at++];
                at += tag >> 2 & 1;
                // Bit 0 brings a features byte, whose bits 6 and 5 each add one more byte to skip.
                if ((tag & 0x01) != 0)
                {
                    var features = Stream[at++];
                    at += (features >> 6 & 1) + (features >> 5 & 1);
                }

                // Instrument and pitch carry over from the track's last event that set them, and
                // start at 0.
                yield return (t, tag, instrument[t], pitch[t]);
            }
        }
        // The skips can move past the end without reading, so this is where an overrun shows. It
        // only throws once the enumeration is run to the end.
        if (at != Stream.Length)
            throw new InvalidDataException($"The stream overruns its {Stream.Length} bytes.");
    }
}
