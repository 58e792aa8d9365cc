using System.Buffers.Binary;
using System.Numerics;

namespace DRADALIA.Rom.Graphics;

/// <summary>One keyframe of a Borg6 track: its tick, which of the track's four values it sets (bit 0 the first), and those values, in that order. A track's first key sits at tick 1 and sets the first value.</summary>
/// <remarks>The key at the animation's final tick ends the track and isn't kept.</remarks>
public sealed record Borg6Key(int Tick, byte Mask, float[] Values);

/// <summary>The keys of one of a target's channels.</summary>
public sealed record Borg6Track(Borg6Channels Channel, Borg6Key[] Keys);

/// <summary>One animated transform, with one track per set bit of its channels.</summary>
public sealed record Borg6Target(int Transform, Borg6Channels Channels, Borg6Track[] Tracks);

/// <summary>One animation of a Borg6, addressed by the scene's local index.</summary>
/// <remarks>
/// <code>16-byte header
///   Scene(i32) TargetCount(i32) TargetsOffset(i32) Length(i32)
///   TargetsOffset   always 16, straight after the header
///   Length          number of ticks, at least 2
/// 24-byte targets
///   Scene(i32) Type(i32) Transform(i32) Channels(i32) TrackCount(i32) TracksOffset(i32)
///   Scene           the animation's scene
///   Type            1, a transform
///   Channels        1 to 511, one track per set bit, in bit order
/// 16-byte tracks at each target's offset
///   Length(u16) 0(u16) KeysOffset(i32) 0(i32) 0(i32)
/// 8-byte keys at each track's offset
///   Tick(u16) Mask(u16) ValuesOffset(i32)
///   Tick            rising from 1; the key at Length ends the track
///   Mask            at most four bits, one big-endian float per set bit, in bit order
/// </code>
/// </remarks>
public sealed class Borg6Animation
{
    /// <summary>The length of the per-animation header.</summary>
    public const int HeaderSize = 16;
    private const int TargetSize = 24;
    private const int TrackSize = 16;
    private const int KeySize = 8;
    private const int TransformTarget = 1;

    private Borg6Animation(int scene, int length, Borg6Target[] targets)
    {
        Scene = scene;
        Length = length;
        Targets = targets;
    }

    /// <summary>The animation's scene.</summary>
    public int Scene { get; }

    /// <summary>The number of ticks the animation plays over.</summary>
    public int Length { get; }

    /// <summary>Every animated target, in the order the file lists them.</summary>
    public IReadOnlyList<Borg6Target> Targets { get; }

    /// <summary>Reads a Borg6, throwing an <see cref="InvalidDataException"/> for anything the format above doesn't describe.</summary>
    public static Borg6Animation Parse(byte[] data)
    {
        int Int32(int offset) => BinaryPrimitives.ReadInt32BigEndian(Be.Slice(data, offset, 4, "Borg6"));
        ushort Uint16(int offset) => BinaryPrimitives.ReadUInt16BigEndian(Be.Slice(data, offset, 2, "Borg6"));

        var scene = Int32(0);
        var targetCount = Int32(4);
        var targetsOffset = Int32(8);
        var length = Int32(12);

        if (targetsOffset is not HeaderSize)
            throw new InvalidDataException($"The targets are at 0x{targetsOffset:X}, not straight after the header.");
        if (targetCount < 0 || length < 2)
            throw new InvalidDataException($"{targetCount} targets over {length} ticks.");

        // The end of the furthest data read, starting where the targets end.
        var keyOffset = targetsOffset + (targetCount * TargetSize);
        var targets = new Borg6Target[targetCount];
        for (var i = 0; i < targetCount; i++)
        {
            var offset = targetsOffset + (i * TargetSize);
            // Every target repeats the animation's scene.
            if (Int32(offset) != scene)
                throw new InvalidDataException($"Target {i} names scene {Int32(offset)}, not the animation's {scene}.");
            if (Int32(offset + 4) is not TransformTarget)
                throw new InvalidDataException($"Target {i} has type {Int32(offset + 4)}; only transforms ({TransformTarget}) are known.");

            var transform = Int32(offset + 8);
            var channelMask = Int32(offset + 12);
            var trackCount = Int32(offset + 16);
            var tracksOffset = Int32(offset + 20);

            // A track per set channel bit, in bit order.
            if (channelMask is <= 0 or > 511 || BitOperations.PopCount((uint)channelMask) != trackCount)
                throw new InvalidDataException($"Target {i} has channel mask 0x{channelMask:X} and {trackCount} tracks.");

            // The mask fits a ushort because it was checked to be at most 511.
            var channels = (Borg6Channels)(ushort)channelMask;
            var tracks = new Borg6Track[trackCount];
            // The channel bit starts at 1 and the while loop skips unset bits. For example, mask
            // 0x15 gives tracks for channels 1, 4 and 16. The loop ends because the popcount
            // matched trackCount.
            for (int t = 0, channel = 1; t < trackCount; t++, channel <<= 1)
            {
                while ((channelMask & channel) == 0)
                    channel <<= 1;

                var track = tracksOffset + (t * TrackSize);
                var tickCount = Uint16(track);
                var keysOffset = Int32(track + 4);
                if (tickCount != length)
                    throw new InvalidDataException($"Track {t} of target {i} is {tickCount} ticks, not {length}.");
                // The second half-word and the last two words of a track must be zero.
                if (Uint16(track + 2) != 0 || Int32(track + 8) != 0 || Int32(track + 12) != 0)
                    throw new InvalidDataException($"Track {t} of target {i} has an unknown mode or field set.");

                tracks[t] = new Borg6Track((Borg6Channels)(ushort)channel, ReadKeys(data, keysOffset, length));
                // The track records also count toward the end of the data.
                keyOffset = Math.Max(keyOffset, track + TrackSize);
            }

            targets[i] = new Borg6Target(transform, channels, tracks);
        }

        // The data must end where the furthest record or value read ends. Up to seven trailing
        // bytes are allowed, but eight or more would fit another key and are rejected, as is data
        // that ends short of what was read.
        if (keyOffset > data.Length || data.Length - keyOffset >= KeySize)
            throw new InvalidDataException($"The animation's data ends at 0x{keyOffset:X}, but the Borg6 is 0x{data.Length:X} bytes.");
        return new Borg6Animation(scene, length, targets);

        // Keys run up to the one at the final tick, which ends the track.
        Borg6Key[] ReadKeys(byte[] data, int offset, int length)
        {
            var keys = new List<Borg6Key>();
            for (var k = 0; ; k++)
            {
                var key = offset + (k * KeySize);
                var keyData = Be.Slice(data, key, KeySize, "Borg6");
                var tick = BinaryPrimitives.ReadUInt16BigEndian(keyData);
                var mask = BinaryPrimitives.ReadUInt16BigEndian(keyData[2..]);
                var valueOffset = BinaryPrimitives.ReadInt32BigEndian(keyData[4..]);
                // ReadKeys is a local function, so this widens the outer keyOffset as each key is
                // read.
                keyOffset = Math.Max(keyOffset, key + KeySize);

                if (mask > 15)
                    throw new InvalidDataException($"The key at 0x{key:X} has mask 0x{mask:X}; a key holds at most four values.");
                // Ticks must rise strictly and may not pass Length. The first key is compared
                // against 0.
                if (tick <= (keys.Count > 0 ? keys[^1].Tick : 0) || tick > length)
                    throw new InvalidDataException($"The key at 0x{key:X} is at tick {tick}, out of order.");
                if (k == 0 && (tick is not 1 || (mask & 1) == 0))
                    throw new InvalidDataException($"The first key at 0x{key:X} doesn't set a value at tick 1.");

                var values = new float[BitOperations.PopCount((uint)mask)];
                // The values are read as one contiguous run of floats, one for each set bit of the
                // mask.
                var span = Be.Slice(data, valueOffset, values.Length * sizeof(float), "Borg6");
                for (var v = 0; v < values.Length; v++)
                    values[v] = BinaryPrimitives.ReadSingleBigEndian(span[(v * 4)..]);
                // A key with an empty mask doesn't move the end to its value offset.
                if (values.Length > 0)
                    keyOffset = Math.Max(keyOffset, valueOffset + (values.Length * sizeof(float)));
                // The key at the final tick has already been checked and its values read and
                // counted toward the end, but it is returned before being added, so it never
                // appears in Keys.
                if (tick == length)
                    return keys.ToArray();
                keys.Add(new Borg6Key(tick, (byte)mask, values));
            }
        }
    }
}

/// <summary>Drives a Borg6: one tick counter and one key in force per track. Each track holds four values; a key sets the ones its mask names, and each set value above the first is added into the one below it every tick.</summary>
public sealed class Borg6Player
{
    // Per track: four floats, the key in force and the tick counter.
    private readonly Borg6Track[] _tracks;
    private readonly float[] _state;
    private readonly int[] _key;
    private readonly int[] _counter;
    private readonly int[] _firstTrack;
    private readonly int _length;

    /// <summary>Starts <paramref name="animation"/> at its first tick.</summary>
    public Borg6Player(Borg6Animation animation)
    {
        Animation = animation;
        _tracks = animation.Targets.SelectMany(target => target.Tracks).ToArray();
        _state = new float[_tracks.Length * 4];
        _key = new int[_tracks.Length];
        _counter = new int[_tracks.Length];
        _length = animation.Length;

        // Each target's tracks follow the previous target's.
        _firstTrack = new int[animation.Targets.Count];
        // _firstTrack[0] stays 0. This matches the order in which SelectMany flattens the tracks
        // into _tracks.
        for (var target = 1; target < _firstTrack.Length; target++)
            _firstTrack[target] = _firstTrack[target - 1] + animation.Targets[target - 1].Tracks.Length;

        for (var track = 0; track < _tracks.Length; track++)
        {
            // The slots the first key doesn't set start at zero. The first key always sets slot 0.
            Load(track, 0, Fill.Zero);
            _counter[track] = 1;
        }
        Time = 1;
    }

    /// <summary>The animation being played.</summary>
    public Borg6Animation Animation { get; }

    /// <summary>The animation's current tick; it starts at 1, where the first key of every track sits.</summary>
    public int Time { get; private set; }

    /// <summary>Plays the animation again from its first tick, keeping the values the first keys don't set.</summary>
    public void Restart()
    {
        for (var track = 0; track < _tracks.Length; track++)
        {
            Load(track, 0, Fill.Keep);
            _counter[track] = 1;
        }
        Time = 1;
    }

    /// <summary>Advances the animation one tick: a track whose counter reaches the animation's length rewinds to its first key; any other loads its next key once the counter reaches that key's tick, adds its set values into the ones below them, and advances its counter.</summary>
    public void Tick()
    {
        for (var track = 0; track < _tracks.Length; track++)
        {
            // At Length the track rewinds instead of integrating, so it plays ticks 1 to Length-1
            // and then loops. This rewind takes the place of the final key, which was dropped.
            if (_counter[track] == _length)
            {
                // The slots the first key doesn't set carry over from the previous loop.
                Load(track, 0, Fill.Keep);
                _counter[track] = 1;
                continue;
            }

            var keys = _tracks[track].Keys;
            // Key 0 is loaded in the constructor and sits at tick 1. Later keys load when the
            // counter reaches their tick.
            if (_key[track] + 1 < keys.Length && keys[_key[track] + 1].Tick == _counter[track])
                Load(track, _key[track] + 1, Fill.ZeroAfterFirst);
            var view = _state.AsSpan(track * 4, 4);
            var mask = keys[_key[track]].Mask;
            // The chain of additions stops at the first unset bit above bit 0. Each slot adds the
            // old value of the slot above it, because view[0] is updated before view[1]. For
            // example, with mask 0b0111 and values (0, 1, 2), one tick gives (1, 3, 2).
            if ((mask & 2) is not 0)
            {
                view[0] += view[1];
                if ((mask & 4) is not 0)
                {
                    view[1] += view[2];
                    if ((mask & 8) is not 0)
                        view[2] += view[3];
                }
            }
            _counter[track]++;
        }
        Time++;
    }

    /// <summary>The first value of one of a target's tracks at the current tick.</summary>
    public float Value(int target, int track) => _state[((_firstTrack[target] + track) * 4)];

    /// <summary>The rest pose with this tick's values on every channel the animation keys.</summary>
    public Borg5Transform Pose(int target, Borg5Transform rest)
    {
        var tracks = Animation.Targets[target].Tracks;
        Span<float> pose = stackalloc float[] { rest.Rotation.X, rest.Rotation.Y, rest.Rotation.Z, rest.Position.X, rest.Position.Y, rest.Position.Z, rest.Scale.X, rest.Scale.Y, rest.Scale.Z };
        for (var track = 0; track < tracks.Length; track++)
            pose[BitOperations.TrailingZeroCount((uint)tracks[track].Channel)] = Value(target, track);
        return rest with { Rotation = new Vector3(pose[0], pose[1], pose[2]), Position = new Vector3(pose[3], pose[4], pose[5]), Scale = new Vector3(pose[6], pose[7], pose[8]) };
    }

    private void Load(int track, int key, Fill fill)
    {
        _key[track] = key;
        var mask = _tracks[track].Keys[key].Mask;
        var state = _state.AsSpan(track * 4, 4);
        var value = 0;
        for (var channel = 0; channel < 4; channel++)
        {
            if ((mask & (1 << channel)) != 0)
                state[channel] = _tracks[track].Keys[key].Values[value++];
            else if (fill is Fill.Zero || (fill is Fill.ZeroAfterFirst && value > 0))
                state[channel] = 0;
        }
    }

    private enum Fill { Zero, Keep, ZeroAfterFirst }
}
