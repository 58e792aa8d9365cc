/*
 * Sequenced sound becomes interleaved 16-bit stereo. Each Play takes a slot from a fixed player
 * pool. On each step a player reads a row of per-track instructions from its sequence's byte
 * stream, and those rows start, retune, re-level or stop voices drawn from a fixed voice pool.
 * Render advances steps as output frames pass and interpolates and mixes the sounding voices frame
 * by frame, while Advance moves one player and its voices forward without output. Players and
 * voices are reached through index-plus-stamp pairs, so a handle or track link goes dead once its
 * slot is freed or reused.
 */
using System.Runtime.InteropServices;

namespace DRADALIA.Core.Audio;

/// <summary>A play request, identified by its player and a per-slot stamp.</summary>
public readonly record struct SoundHandle(int Player, int Stamp)
    { public bool IsNone => Stamp == 0; }

/// <summary>
/// The sequence engine: a 44.095 kHz reference rate where every 44 samples
/// make one sequence step, an equal-power pan curve, a one-step volume ramp
/// and a 16-bit stereo mix at any output rate.
/// Players and voices live in fixed pools; their generation stamps are the
/// liveness machinery.
/// </summary>
public sealed class AudioEngine
{
    /// <summary>
    /// The rate the sequence data is timed against; voice pitch ratios are converted from it to
    /// Rate.
    /// </summary>
    public const int OriginalRate = 44095;
    const int StepSamples = 44;
    public const int MaxPlayers = 32;
    public const int MaxVoices = 32;
    public const int MaxTracks = 32;
    /// <summary>
    /// 19 means each row lasts 20 steps, about 20 ms, until a tempo control changes it.
    /// </summary>
    const byte DefaultReload = 19;
    /// <summary>
    /// Indexed by a pitch's top two bits; with the mantissa shifted left by the same code the four
    /// ranges join end to end, e.g. code 1 tops out at 16384 + (16383 &lt;&lt; 1) = 49150, just
    /// under code 2's base of 49152.
    /// </summary>
    static readonly int[] PitchBase = [0, 1 << 14, 3 << 14, 7 << 14];
    /// <summary>
    /// A quarter cosine from 32767 at index 0 down to 0 at index 127; left reads index k and right
    /// reads 127 - k, so pan 0 is full left and pan 255 full right.
    /// </summary>
    static readonly short[] EqPower = [.. Enumerable.Range(0, 128).Select(k =>
        (short)Math.Round(32767.0 * Math.Cos(k * Math.PI / 2 / 127.0)))];
    /// <summary>
    /// Caps a voice at just under two source samples per reference-rate frame.
    /// </summary>
    const float MaxRatio = 1.99996f;
    readonly Player[] _players = [.. Enumerable.Range(0, MaxPlayers).Select(_ => new Player())];
    /// <summary>
    /// A stack of free slots: entries from _playersInUse upward are free, Play pops at
    /// _playersInUse and Stop pushes back just below it; _freeVoices works the same way with
    /// _voicesInUse.
    /// </summary>
    readonly int[] _freePlayers = [.. Enumerable.Range(0, MaxPlayers)];
    int _playersInUse;
    /// <summary>
    /// Starts at 0 and is pre-incremented, so no live player has stamp 0 and the default handle
    /// stays none.
    /// </summary>
    int _playerStamp;
    readonly Voice[] _voices = [.. Enumerable.Range(0, MaxVoices).Select(_ => new Voice())];
    readonly int[] _freeVoices = [.. Enumerable.Range(0, MaxVoices)];
    int _voicesInUse;
    int _voiceStamp;
    /// <summary>
    /// Output frames per step, e.g. 48000 * 44 / 44095 ≈ 47.90 at 48 kHz; the ramp rounds this to
    /// 48 frames so a gain change completes in about one step.
    /// </summary>
    readonly double _framesPerStep;
    readonly int _rampFrames;
    /// <summary>
    /// Frames left before the next step; it keeps its fraction, so at 48 kHz steps alternate
    /// between 47 and 48 frames and average out exactly.
    /// </summary>
    double _untilStep;

    public AudioEngine(int rate = OriginalRate)
    { Rate = rate; _framesPerStep = rate * StepSamples / (double)OriginalRate; _rampFrames = Math.Max(1, (int)Math.Round(_framesPerStep)); }

    public int Rate { get; }

    /// <summary>
    /// Takes a player slot and shapes its record. A full pool returns a
    /// none handle rather than throwing.
    /// </summary>
    public SoundHandle Play(Sequence sequence, byte volume = 255, byte pan = 128,
        bool loop = false, int durationMs = -1, byte priority = 0)
    {
        // Each player has MaxTracks track records, so a longer sequence could not be held.
        if (sequence.Tracks > MaxTracks)
            throw new ArgumentException($"A sequence has at most {MaxTracks} tracks, not {sequence.Tracks}.", nameof(sequence));
        // The default handle has stamp 0, so IsNone is true and every handle method ignores it.
        if (_playersInUse == MaxPlayers) return default;
        var index = _freePlayers[_playersInUse++];
        var player = _players[index];
        player.Sequence = sequence;
        player.Reload = DefaultReload;
        // Counter starts equal to Reload so the first step reads the first row at once instead of
        // waiting 20 steps.
        player.Counter = DefaultReload;
        player.Elapsed = 0;
        player.Position = 0;
        player.Volume = volume;
        player.Pan = pan;
        player.Loop = loop;
        player.Priority = priority;
        player.Duration = durationMs;
        // Only waits are cleared; other track fields keep values from the slot's earlier use until
        // the stream sets them.
        for (var i = 0; i < sequence.Tracks; i++) player.Tracks[i].Wait = 0;
        player.Playing = true;
        player.Stamp = ++_playerStamp;
        return new SoundHandle(index, player.Stamp);
    }

    public bool IsPlaying(SoundHandle handle) => Find(handle) != null;

    /// <summary>
    /// Snapshot, in slot order, of each playing player's volume, pan and duration.
    /// </summary>
    internal List<(byte Volume, byte Pan, int Duration)> Playing()
        => _players.Where(p => p.Playing).Select(p => (p.Volume, p.Pan, p.Duration)).ToList();

    /// <summary>
    /// Stale, reused or none handles fail Find and are ignored, so stopping twice does nothing the
    /// second time.
    /// </summary>
    public void Stop(SoundHandle handle) { if (Find(handle) is { } player) Stop(handle.Player, player); }
    public void StopAll() { for (var i = 0; i < MaxPlayers; i++) if (_players[i].Playing) Stop(i, _players[i]); }

    public void SetVolume(SoundHandle handle, byte volume)
    {
        if (Find(handle) is not { } player) return;
        player.Volume = volume;
        // Track volumes are recomputed against the new player volume; tracks without a live voice
        // are skipped inside SetVoiceVolume.
        for (var t = 0; t < player.Sequence.Tracks; t++)
            SetVoiceVolume(player.Tracks[t], VoiceVolume(player, player.Tracks[t]));
    }

    public void SetPan(SoundHandle handle, byte pan)
    {
        if (Find(handle) is not { } player) return;
        player.Pan = pan;
        for (var t = 0; t < player.Sequence.Tracks; t++)
            SetVoicePan(player.Tracks[t], FinalPan(pan, player.Tracks[t].Pan));
    }

    public void SetDuration(SoundHandle handle, int ms)
    { if (Find(handle) is not { } player) return; player.Duration = ms; player.Elapsed = 0; }

    /// <summary>Advance the player's clock without rendering.</summary>
    public void Advance(SoundHandle handle, double seconds)
    {
        // One second gives 44095 / 44 ≈ 1002.2, rounded to 1002 steps.
        var steps = (int)Math.Round(seconds * OriginalRate / StepSamples);
        // Find is repeated each pass because the player may stop at its duration or stream end
        // part-way.
        for (var i = 0; i < steps && Find(handle) is { } player; i++)
        {
            StepPlayer(handle.Player, player);
            for (var t = 0; t < player.Sequence.Tracks; t++)
                VoiceOf(player.Tracks[t])?.Skip(_framesPerStep);
            // Drops one-shot voices that ran past their samples during the skip.
            UpdateVoices();
        }
    }

    /// <summary>Interleaved stereo shorts at <see cref="Rate"/>.</summary>
    public void Render(Span<short> stereo)
    {
        // frame indexes shorts in pairs; an odd trailing short is left unwritten.
        for (var frame = 0; frame + 1 < stereo.Length; frame += 2)
        {
            if (_untilStep <= 0)
            {
                // The step runs before the frame is mixed, so row changes take effect on this very
                // frame.
                StepPlayers();
                UpdateVoices();
                _untilStep += _framesPerStep;
            }
            _untilStep--;
            var (left, right) = (0f, 0f);
            foreach (var voice in _voices)
                if (voice.Sounding) voice.Mix(ref left, ref right);
            // Voice gains are fractions of one, so the sum is in sample units and needs only
            // rounding and clamping to 16 bits.
            stereo[frame] = (short)Math.Clamp(MathF.Round(left), short.MinValue, short.MaxValue);
            stereo[frame + 1] = (short)Math.Clamp(MathF.Round(right), short.MinValue, short.MaxValue);
        }
    }

    /// <summary>
    /// The sequence's length in milliseconds, found by running its rows without
    /// sound: each row lasts <c>reload + 1</c> steps, and a step of 44 samples at
    /// 44.095 kHz is about a millisecond.
    /// </summary>
    public static int Milliseconds(Sequence sequence)
    {
        // A separate engine at the reference rate keeps the measurement away from this engine's
        // pools.
        var engine = new AudioEngine(OriginalRate);
        var player = engine._players[0];
        player.Sequence = sequence;
        player.Reload = DefaultReload;
        var milliseconds = 0;
        while (player.Position < sequence.Stream.Length)
        {
            // With sound off, tracks, waits and tempo are updated but no voices start; looping is
            // ignored, so the length is one pass to the stream's end.
            engine.ReadRow(player, sound: false);
            // Each row lasts Reload + 1 steps of 44 / 44095 ≈ 0.998 ms, so the default tempo adds
            // 20.
            milliseconds += player.Reload + 1;
        }
        return milliseconds;
    }

    /// <summary>
    /// A handle matches only a playing slot whose stamp equals its own, so one issued before the
    /// slot was freed and reused is rejected.
    /// </summary>
    Player? Find(SoundHandle handle)
        => !handle.IsNone && handle.Player is >= 0 and < MaxPlayers
           && _players[handle.Player] is { Playing: true } p && p.Stamp == handle.Stamp
           ? p : null;

    void Stop(int index, Player p)
    {
        p.Playing = false;
        // Returns the slot to the free stack; Find's Playing check keeps this from running twice
        // for one Play.
        _freePlayers[--_playersInUse] = index;
        for (var t = 0; t < p.Sequence.Tracks; t++) StopVoice(p.Tracks[t]);
    }

    /// <summary>Run one sequence step per player whose tempo has elapsed.</summary>
    void StepPlayers()
    {
        for (var index = 0; index < MaxPlayers; index++)
            if (_players[index] is { Playing: true } player) StepPlayer(index, player);
    }

    /// <summary>
    /// Elapsed counts every step from Play or SetDuration and is checked before any row is read, so
    /// a duration of 0 stops the player on its first step.
    /// </summary>
    void StepPlayer(int index, Player p)
    {
        if (p.Duration >= 0 && p.Elapsed >= p.Duration)
        {
            Stop(index, p);
        }
        else if (p.Counter < p.Reload)
        {
            // Counter runs 0..Reload, so a row is read once every Reload + 1 steps.
            p.Counter++;
        }
        else
        {
            ReadRow(p, sound: true);
            if (p.Position >= p.Sequence.Stream.Length)
            {
                if (p.Loop)
                {
                    // Voices are stopped and waits cleared so every track restarts cleanly from
                    // LoopPosition.
                    p.Position = p.Sequence.LoopPosition;
                    for (var t = 0; t < p.Sequence.Tracks; t++)
                    {
                        StopVoice(p.Tracks[t]);
                        p.Tracks[t].Wait = 0;
                    }
                }
                else
                {
                    Stop(index, p);
                }
            }
            // Reset after the row, so a tempo change made in it governs the very next wait.
            p.Counter = 0;
        }
        p.Elapsed++;
    }

    /// <summary>Each track reads until it waits or the stream ends; sound is off when measuring.</summary>
    void ReadRow(Player p, bool sound)
    {
        var stream = p.Sequence.Stream;
        // Past the end it yields 0, an instruction that sets no fields.
        byte Next() => p.Position < stream.Length ? stream[p.Position++] : (byte)0;
        for (var ti = 0; ti < p.Sequence.Tracks; ti++)
        {
            ref var track = ref p.Tracks[ti];
            // A waiting track reads nothing this row, so the stream holds no bytes for it until
            // the wait runs out.
            if (track.Wait > 0) { track.Wait--; continue; }
            var instr = Next();
            // High bit set: a wait of the low seven bits plus one, e.g. 0x82 skips the next three
            // rows.
            if ((instr & 0x80) != 0) { track.Wait = (byte)((instr & 0x7F) + 1); continue; }
            // With retrigger set, new pitch, volume and pan are not pushed to the old voice; they
            // go to the fresh one started at the end.
            var retrigger = (instr & 0x02) != 0;
            if ((instr & 0x40) != 0)  // pitch: two bits of octave code, fourteen bits of mantissa
            {
                // Low byte first.
                var pitch = Next() | (Next() << 8);
                track.Pitch = (ushort)pitch;
                if (sound && !retrigger) SetVoicePitch(track, track.Pitch);
            }
            if ((instr & 0x20) != 0)  // volume is stored squared
            {
                // Square root back to 0..15, e.g. a stored 225 gives 15.
                track.Volume = (byte)Math.Sqrt(Next());
                if (sound && !retrigger) SetVoiceVolume(track, VoiceVolume(p, track));
            }
            if ((instr & 0x10) != 0)
            {
                track.Pan = Next();
                if (sound && !retrigger) SetVoicePan(track, FinalPan(p.Pan, track.Pan));
            }
            if ((instr & 0x08) != 0) track.Instrument = Next();
            // Start offset in units of 256 samples, reset to 0 on every instruction without the
            // flag.
            track.StartOffset = (instr & 0x04) != 0 ? Next() << 8 : 0;
            if ((instr & 0x01) != 0)  // control
            {
                var control = Next();
                if ((control & 0x80) != 0 && sound) StopVoice(track);
                if ((control & 0x40) != 0)
                {
                    var tempo = Next();
                    // Reload = 125000 / (tempo * 50) - 1, e.g. tempo 125 gives 20 - 1 = 19, the
                    // default; tempo 0 makes every step a row.
                    p.Reload = tempo == 0 ? (byte)0 : (byte)(125_000 / (tempo * 25 * 2) - 1);
                }
                // The byte is consumed so the stream stays aligned.
                if ((control & 0x20) != 0) Next();  // filter, not reproduced
            }
            if (retrigger && sound)
            {
                // The old voice is released first so the new one can reuse its slot.
                StopVoice(track);
                StartVoice(ref track, p.Sequence.Instruments[track.Instrument],
                    VoiceVolume(p, track), FinalPan(p.Pan, track.Pan), p.Priority);
            }
        }
    }

    /// <summary>
    /// Track volume 0..15 times player volume 0..255, divided by 16: 15 * 255 = 3825 gives 239.
    /// </summary>
    static byte VoiceVolume(Player p, Track t) => (byte)((t.Volume * p.Volume) >> 4);

    /// <summary>
    /// Equals sequence - w / 2 + track * w / 256 with w = 255 - |2 * (sequence - 128)|, so the
    /// player pan narrows the track pan's range around itself: sequence 192 gives w = 127, mapping
    /// track 0 to 129 and track 255 to 255.
    /// </summary>
    static byte FinalPan(byte sequence, byte track)
    {
        var signed = sequence - 128;
        var weight = (255 - Math.Abs(signed * 2)) << 16;
        var sequenceTerm = (short)(weight >> 17);
        var trackTerm = (short)((track * (weight >> 16)) >>> 8);
        return (byte)(sequence - sequenceTerm + trackTerm);
    }

    void StartVoice(ref Track track, Instrument instrument, byte volume, byte pan, byte priority)
    {
        int index;
        if (_voicesInUse < MaxVoices) index = _freeVoices[_voicesInUse++];
        else if (priority == 0) return;  // priority 0 never steals
        else
        {
            // Stealing takes the voice with the smallest stamp, the one started longest ago,
            // whatever player owns it; the new stamp cuts that owner's track link.
            index = 0;  // the oldest voice loses
            for (var i = 1; i < MaxVoices; i++)
                if (_voices[i].Stamp < _voices[index].Stamp) index = i;
        }
        var voice = _voices[index];
        voice.Allocated = true;
        voice.Stamp = ++_voiceStamp;
        voice.Instrument = instrument;
        voice.Position = track.StartOffset;
        voice.Sounding = true;
        // Gains start from silence so SetGains ramps the voice in over one step.
        voice.Left = voice.Right = 0;
        SetRatio(voice, track.Pitch);
        SetGains(voice, volume, pan);
        track.Voice = index;
        track.VoiceStamp = voice.Stamp;
    }

    /// <summary>
    /// The stamp check returns null once the voice was freed, or stolen and restamped.
    /// </summary>
    Voice? VoiceOf(in Track track)
        => _voices[track.Voice] is { Allocated: true } v && v.Stamp == track.VoiceStamp ? v : null;
    void StopVoice(in Track track) { if (VoiceOf(track) is { } voice) FreeVoice(track.Voice, voice); }

    void FreeVoice(int index, Voice v)
    { v.Allocated = false; v.Sounding = false; _freeVoices[--_voicesInUse] = index; }

    void SetVoicePitch(in Track track, ushort pitch)
    { if (VoiceOf(track) is { } v) SetRatio(v, pitch); }
    /// <summary>
    /// Only the changed half is replaced; the other comes from the voice's last stored byte.
    /// </summary>
    void SetVoiceVolume(in Track track, byte volume)
    { if (VoiceOf(track) is { } v) SetGains(v, volume, v.PanByte); }
    void SetVoicePan(in Track track, byte pan)
    { if (VoiceOf(track) is { } v) SetGains(v, v.VolumeByte, pan); }

    /// <summary>
    /// Increment = PitchBase[code] + (mantissa &lt;&lt; code) source samples per 44095 frames,
    /// rescaled to Rate: pitch 0x8000 gives 49152 / 44095 ≈ 1.115 at the reference rate and 49152 /
    /// 48000 = 1.024 at 48 kHz.
    /// </summary>
    void SetRatio(Voice v, ushort pitch)
        => v.Ratio = Math.Clamp((PitchBase[pitch >> 14] + ((pitch & 0x3FFF) << (pitch >> 14))) / 44095f, 0f, MaxRatio) * 44095f / Rate;

    void SetGains(Voice v, byte volume, byte pan)
    {
        v.VolumeByte = volume;
        v.PanByte = pan;
        // Volume 255 becomes 16320, squared down to 8128, so at pan 0 the left target is 8128 *
        // 32767 / 2^30 ≈ 0.248 and the right target 0.
        var basev = Math.Min(volume << 6, 32767);          // volume to 15 bits
        var expv = (basev * basev) >> 15;                   // squared
        var index = Math.Min(pan >> 1, 127);                // pan to the curve's 128 steps
        var left = expv * EqPower[index];
        var right = expv * EqPower[127 - index];
        var scale = 32768f * 32768f;
        // Each Mix call adds one step, so the gain reaches its target after _rampFrames frames; a
        // new call restarts from the current gain.
        v.LeftStep = (left / scale - v.Left) / _rampFrames;
        v.RightStep = (right / scale - v.Right) / _rampFrames;
        v.Ramp = _rampFrames;
    }

    void UpdateVoices()
    {
        // One-shot voices past their last sample are freed; looping voices run until stopped.
        for (var i = 0; i < MaxVoices; i++)
            if (_voices[i] is { Allocated: true } v && v.Instrument.Loop == null && v.Position >= v.Instrument.Samples.Length)
                FreeVoice(i, v);
    }

    sealed class Player
    {
        public bool Playing;
        public int Stamp;
        public Sequence Sequence = null!;
        public readonly Track[] Tracks = new Track[MaxTracks];
        /// <summary>
        /// Position is the stream read offset shared by all tracks; Elapsed and Duration are in
        /// steps, and a negative Duration means no limit.
        /// </summary>
        public int Position, Elapsed, Duration;
        /// <summary>
        /// Counter counts steps within the current row up to Reload.
        /// </summary>
        public byte Counter, Reload, Volume, Pan, Priority;
        public bool Loop;
    }

    struct Track
    {
        /// <summary>
        /// Voice and VoiceStamp together name the voice this track last started.
        /// </summary>
        public int Voice, VoiceStamp, StartOffset;
        public ushort Pitch;
        /// <summary>
        /// Wait is the number of further rows the track skips.
        /// </summary>
        public byte Volume, Pan, Instrument, Wait;
    }

    sealed class Voice
    {
        public bool Allocated, Sounding;
        public int Stamp;
        public Instrument Instrument = null!;
        /// <summary>
        /// Position is a fractional index into the instrument's samples; Ratio is how far it moves
        /// per output frame.
        /// </summary>
        public double Position;
        public float Ratio;
        public byte VolumeByte, PanByte;
        /// <summary>
        /// Left and Right are the current gains, moving by the steps for Ramp more frames.
        /// </summary>
        public float Left, Right, LeftStep, RightStep;
        public int Ramp;

        /// <summary>Run the ramp for a span without rendering.</summary>
        public void Skip(double frames)
        {
            // Any remaining ramp is applied at once.
            Left += LeftStep * Ramp; Right += RightStep * Ramp; Ramp = 0;
            Position += Ratio * frames;
            // A skip can jump several loop lengths past the end, so the overshoot wraps by modulo
            // rather than one subtraction.
            if (Instrument.Loop is { End: var end, Start: var start } loop && end > start && Position >= end)
                Position = start + (Position - end) % (end - start);
        }

        public void Mix(ref float left, ref float right)
        {
            var i = (int)Math.Floor(Position);
            var frac = (float)(Position - i);
            // Hermite through the four surrounding samples
            float a = At(i - 1), b = At(i), c = At(i + 1), d = At(i + 2);
            // Catmull-Rom form of the cubic, evaluated at the fraction between b and c.
            var sample = b + 0.5f * frac * (c - a + frac * (2 * a - 5 * b + 4 * c - d
                             + frac * (3 * (b - c) + d - a)));
            if (Ramp > 0) { Left += LeftStep; Right += RightStep; Ramp--; }
            left += sample * Left;
            right += sample * Right;
            Position += Ratio;
            // Mix moves by one Ratio per frame, so one loop length is subtracted.
            if (Instrument.Loop is { End: var end, Start: var start } loop && end > start && Position >= end)
                Position -= end - start;
        }

        float At(int i)
        {
            var samples = Instrument.Samples;
            // Indices past the loop end fold back into the loop, so interpolation across the seam
            // reads loop-start samples; anything still out of range, such as index -1 at the
            // start, reads 0.
            if (Instrument.Loop is { End: var end, Start: var start } loop
                && end > start && i >= end)
                i = start + (i - end) % (end - start);
            return (i < 0 || i >= samples.Length) ? 0 : samples[i];
        }
    }
}
