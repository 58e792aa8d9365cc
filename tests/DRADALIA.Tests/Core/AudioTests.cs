using DRADALIA.Core.Audio;

namespace DRADALIA.Tests.Core;

public sealed class AudioTests
{
    [Fact]
    public void A_track_panned_left_sounds_left_in_a_sequence_panned_left_of_centre()
    {
        // One track: pitch 0, full volume, pan hard left, then sound; a long wait keeps it playing.
        byte[] stream = [0x40 | 0x20 | 0x10 | 0x02, 0, 0, 255, 0, 0xFF];
        var sequence = new Sequence(1, [new Instrument([.. Enumerable.Repeat((short)10000, 1000)], null!)], stream);
        var engine = new AudioEngine();
        engine.Play(sequence, pan: 100);

        var stereo = new short[400];
        engine.Render(stereo);
        Assert.True(stereo[^2] > stereo[^1], $"left {stereo[^2]}, right {stereo[^1]}");
    }
}
