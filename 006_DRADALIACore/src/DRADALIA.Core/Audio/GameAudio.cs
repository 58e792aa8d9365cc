using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using Records = DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

/// <summary>
/// The game's sound system. It holds the one-shots in a fixed set of slots, the map's music, and the
/// sounds a caller keeps going itself. A one-shot that finds no free slot is dropped.
/// </summary>
public sealed class GameAudio
{
    public const int MaxSounds = 16;

    public GameAudio(SoundBank bank, int rate = 44095)
    {
        Bank = bank;
        Engine = new AudioEngine(rate);
    }

    /// <summary>A sound system over a fresh bank of the given plugins.</summary>
    public static GameAudio Silent(PluginSet plugins) => new(new SoundBank(plugins));

    public AudioEngine Engine { get; }
    public SoundBank Bank { get; }
    public SessionSettings Settings { get; set; } = SessionSettings.Original;

    /// <summary>
    /// Settings volumes are percentages from 0 to 100.
    /// </summary>
    public float SoundVolume => Muted ? 0f : Settings.SoundVolume / 100f;

    public float MusicVolume => Muted ? 0f : Settings.MusicVolume / 100f;

    /// <summary>Music and sounds off together.</summary>
    public bool Muted { get; set; }

    /// <summary>
    /// Render takes this lock too, so engine state never changes in the middle of a chunk.
    /// </summary>
    private readonly Lock _sync = new();
    private readonly Slot[] _sounds = new Slot[MaxSounds];
    private RecordId? _musicPlaying;
    private SoundHandle _music;
    private int _musicAhead;

    /// <summary>What the map says this frame — change it and next frame's tick brings it in.</summary>
    public RecordId? Music { get; set; }

    public int SoundsPlaying
    {
        get
        {
            lock (_sync)
                return _sounds.Count(s => s is not null);
        }
    }

    /// <summary>
    /// While set, a change of <see cref="Music"/> waits. The song that is playing goes on, and the new
    /// one starts once the hold is cleared.
    /// </summary>
    public bool HoldMusic { get; set; }

    public RecordId? MusicPlaying => _musicPlaying;

    /// <summary>Starts a one-shot now — or the frame its <see cref="OneShot.Delay"/> runs out.</summary>
    public void Play(OneShot sound)
    {
        lock (_sync)
        {
            // No free slot: the sound is dropped.
            int slot = Array.IndexOf(_sounds, null);
            if (slot < 0) return;
            // Lifetime includes the delay, so the sound gets its full lifetime after it starts.
            // Fade 1 plays it at full level.
            _sounds[slot] = new Slot(sound) { Fade = 1, Lifetime = sound.Lifetime + sound.Delay, Delay = sound.Delay };
        }
    }

    public void Play(RecordId sequence, int lifetime, int delay = 0) => Play(new OneShot(sequence, lifetime, delay));

    /// <summary>Starts a sequence the caller keeps going itself. The handle is the default one when the bank lacks the sequence.</summary>
    public SoundHandle Start(RecordId sequence, byte volume, byte pan, bool loop, int durationMs = -1)
    {
        lock (_sync)
            return Bank.Get(sequence) is { } sound
                ? Engine.Play(sound, volume, pan, loop, durationMs)
                : default;
    }

    public bool IsPlaying(SoundHandle handle)
    {
        lock (_sync)
            return Engine.IsPlaying(handle);
    }

    public void Set(SoundHandle handle, byte volume, byte pan)
    {
        lock (_sync)
        {
            Engine.SetVolume(handle, volume);
            Engine.SetPan(handle, pan);
        }
    }

    public void SetDuration(SoundHandle handle, int ms)
    {
        lock (_sync)
            Engine.SetDuration(handle, ms);
    }

    public void Stop(SoundHandle handle)
    {
        lock (_sync)
            Engine.Stop(handle);
    }

    /// <summary>A loudness from 0 to 1 as a byte volume.</summary>
    public static byte Volume(float loudness) => (byte)Math.Clamp((int)(loudness * 255f), 0, 255);

    /// <summary>Moves the music and the one-shots on by one frame.</summary>
    public void Step()
    {
        lock (_sync)
        {
            StepMusic();
            for (int i = 0; i < MaxSounds; i++)
            {
                Slot slot = _sounds[i];
                if (slot is null) continue;
                // Fade reaches 1 within 90 frames.
                slot.Fade = MathF.Min(1f, slot.Fade + 1f / 90f);
                if (--slot.Delay <= 0)
                {
                    slot.Delay = 0;
                    // Update starts a slot only once, since a non-looping KeptSound clears
                    // StartNeeded after its first start.
                    slot.Update(this, SoundVolume);
                }
                if (--slot.Lifetime <= 0)
                {
                    // Lifetime runs out whether or not the sound has finished, and it frees the
                    // slot.
                    Engine.Stop(slot.Handle);
                    _sounds[i] = null;
                }
            }
        }
    }

    /// <summary>
    /// Brings in the song <see cref="Music"/> asks for, unless the music is held. A new song starts
    /// ahead by the frames <see cref="AdvanceMusic"/> kept for it.
    /// </summary>
    private void StepMusic()
    {
        if (Music != _musicPlaying && !HoldMusic)
        {
            // Stopping a default handle does nothing, so this also covers having no song.
            Engine.Stop(_music);
            _music = default;
            _musicPlaying = Music;

            if (_musicPlaying is { } next && Bank.Get(next) is { } sequence)
            {
                _music = Engine.Play(sequence, Volume(MusicVolume), 128, loop: true);
                // Banked frames are turned into seconds at 60 frames a second.
                Engine.Advance(_music, _musicAhead / 60d);
            }
            // Frames banked for a song the bank lacks are dropped too.
            _musicAhead = 0;
        }
        // Runs every frame, so changes to the settings or the mute reach the song. With no song it
        // does nothing.
        Engine.SetVolume(_music, Volume(MusicVolume));
    }

    /// <summary>
    /// Moves the playing song on by the given frames. While the song is not yet playing, the frames are
    /// kept and applied when it starts.
    /// </summary>
    public void AdvanceMusic(int ticks)
    {
        lock (_sync)
        {
            // Frames count toward the current song only if it is the one asked for. Otherwise they
            // wait for the next start.
            if (Music == _musicPlaying && Engine.IsPlaying(_music))
                Engine.Advance(_music, ticks / 60d);
            else
                _musicAhead += ticks;
        }
    }

    public void StopMusic()
    {
        lock (_sync)
        {
            Engine.Stop(_music);
            _music = default;
            _musicPlaying = null;
            // Music is cleared as well; otherwise the next StepMusic would start the song again.
            Music = null;
            _musicAhead = 0;
        }
    }

    public void StopAll()
    {
        lock (_sync)
        {
            Engine.StopAll();
            Array.Clear(_sounds);
            // Music is left as it is, so the next Step starts the wanted song again from the
            // beginning.
            _musicPlaying = null;
            _music = default;
            _musicAhead = 0;
        }
    }

    /// <summary>Renders one stereo chunk under the lock.</summary>
    public void Render(Span<short> stereo)
    {
        lock (_sync)
            Engine.Render(stereo);
    }

    /// <summary>A one-shot the game is playing.</summary>
    private sealed class Slot : KeptSound
    {
        public int Lifetime;

        /// <summary>The frames left before the sound starts.</summary>
        public int Delay;

        public Slot(OneShot sound) : base(sound.Sequence, 1f, loop: false) { }
    }
}

/// <summary>A fire-and-forget sound: its sequence, the frames it lives and the frames it waits before it starts.</summary>
public readonly record struct OneShot(RecordId Sequence, int Lifetime, int Delay = 0)
{
    public const int ShortTicks = 30, MenuTicks = 60, LongTicks = 300;
}

/// <summary>A sound the game keeps going. It holds the handle the engine gave it, a fade and a pan,
/// and it starts again when it is no longer playing and still needs a start.</summary>
public abstract class KeptSound
{
    public SoundHandle Handle;
    public float Fade;
    public float Pan;
    public bool StartNeeded;
    private RecordId _sequence;
    private float _volume;
    private bool _loop;

    protected KeptSound(RecordId sequence, float volume, bool loop)
    {
        _sequence = sequence;
        _volume = volume;
        _loop = loop;
        StartNeeded = true;
    }

    public void Update(GameAudio audio, float level, Func<bool> there = null)
    {
        byte volume = AudioLevels.Volume(Fade, _volume, level);
        byte pan = AudioLevels.PanByte(Pan);
        if (audio.IsPlaying(Handle))
        {
            // Start gives a limit of 2000 steps, about two seconds. Each update lifts it and
            // resets Elapsed, so a sound that stops being updated runs out on its own.
            audio.SetDuration(Handle, -1);
            audio.Set(Handle, volume, pan);
            return;
        }
        // This reads as (there set and false) or no start needed.
        if (there is not null && !there() || !StartNeeded)
            return;
        Handle = audio.Start(_sequence, volume, pan, _loop, 2000);
        // A looping sound is started again whenever it is found stopped, and a one-time sound is
        // started only once. A sequence the bank lacks yields a none handle, so only looping
        // sounds keep retrying it.
        StartNeeded = _loop;
    }
}

/// <summary>
/// The map objects' own sounds. Each sound object gets a bubble, which fades in and pans as the
/// player comes close. It fades out and stops once the player is out of its radius.
/// </summary>
public sealed class MapSounds
{
    public const int MaxSounds = 82;

    /// <summary>The frames a bubble outlives its map.</summary>
    public const int PersistTicks = 2;

    /// <summary>One object's sound, with the map it came from.</summary>
    private sealed class Bubble : KeptSound
    {
        public LoadedMap Map { get; }
        public Records.SoundObject Sound { get; }
        public System.Numerics.Vector3 Position { get; }
        public Func<bool> There { get; }
        public bool Orphaned;
        public int Countdown;

        public Bubble(LoadedMap map, Records.SoundObject sound, System.Numerics.Vector3 position, Func<bool> there)
            : base(sound.Sound, sound.Volume, sound.Flags.HasFlag(Records.SoundFlags.Loop))
        {
            Map = map;
            Sound = sound;
            Position = position;
            There = there;
        }
    }

    private readonly List<Bubble> _bubbles = new();

    public MapSounds(GameAudio audio, Core.Rng.IRandom random, Func<Records.MapObject, bool> there)
    {
        _audio = audio;
        _random = random;
        _there = there;
    }

    private readonly GameAudio _audio;
    private readonly Core.Rng.IRandom _random;
    private readonly Func<Records.MapObject, bool> _there;

    /// <summary>Leaves the music-flagged sounds out when a map loads.</summary>
    public bool SkipsMusic { get; set; }

    public int Count => _bubbles.Count;

    /// <summary>How many of them are playing.</summary>
    public int Playing
    {
        get
        {
            int count = 0;
            foreach (Bubble bubble in _bubbles)
                if (_audio.IsPlaying(bubble.Handle))
                    count++;
            return count;
        }
    }

    /// <summary>Takes in the map's sound objects in the order of the map's object list, with at most
    /// eighty-two bubbles of live maps at a time.</summary>
    public void Load(Core.MapObjects.LoadedMap map)
    {
        foreach (Records.SoundObject sound in map.Objects.OfType<Records.SoundObject>())
        {
            if (sound.Pak == Records.PakVariant.Without || SkipsMusic && sound.Flags.HasFlag(Records.SoundFlags.Music)) continue;
            // Orphans do not count toward the cap.
            if (_bubbles.Count(b => !b.Orphaned) >= MaxSounds) continue;
            Bubble bubble = new(map, sound, map.Origin + sound.Position, () => _there(sound));

            // A sound left playing by the last map goes on in this one.
            if (sound.Flags.HasFlag(Records.SoundFlags.Music)
                && _bubbles.FirstOrDefault(b => b.Orphaned && b.Sound.Sound == sound.Sound) is { } persist)
            {
                // The orphan leaves the list so its countdown cannot stop the handle that the new
                // bubble now holds.
                _bubbles.Remove(persist);
                bubble.Handle = persist.Handle;
                bubble.Fade = persist.Fade;
                bubble.Pan = persist.Pan;
                bubble.StartNeeded = persist.StartNeeded;
            }

            _bubbles.Add(bubble);
        }
    }

    /// <summary>Stops the map's sounds. A playing music sound is kept for <see cref="PersistTicks"/>
    /// frames so that the next map can take it over.</summary>
    public void Unload(Core.MapObjects.LoadedMap map)
    {
        // Walking backwards keeps RemoveAt from skipping entries.
        for (int i = _bubbles.Count - 1; i >= 0; i--)
        {
            Bubble bubble = _bubbles[i];
            if (!ReferenceEquals(bubble.Map, map)) continue;
            if (bubble.Sound.Flags.HasFlag(Records.SoundFlags.Music) && _audio.IsPlaying(bubble.Handle))
            {
                bubble.Orphaned = true;
                bubble.Countdown = PersistTicks;
                continue;
            }
            _audio.Stop(bubble.Handle);
            _bubbles.RemoveAt(i);
        }
    }

    public void Clear()
    {
        // ToList is taken first because Unload changes _bubbles. Orphans are left to time out.
        foreach (LoadedMap map in _bubbles.Where(b => !b.Orphaned).Select(b => b.Map).Distinct().ToList()) Unload(map);
    }

    /// <summary>Moves every bubble on by one frame, and stops the orphaned ones whose time is up.</summary>
    public void Step(System.Numerics.Vector3 player, System.Numerics.Vector3 eye, System.Numerics.Vector3 aim)
    {
        for (int i = _bubbles.Count - 1; i >= 0; i--)
        {
            Bubble bubble = _bubbles[i];

            if (bubble.Orphaned)
            {
                // With PersistTicks 2, an orphan is stopped on the second Step after its map
                // unloads.
                if (--bubble.Countdown <= 0)
                {
                    _audio.Stop(bubble.Handle);
                    _bubbles.RemoveAt(i);
                }
                continue;
            }

            Step(bubble, player, eye, aim);
        }
    }

    private void Step(Bubble bubble, System.Numerics.Vector3 player, System.Numerics.Vector3 eye, System.Numerics.Vector3 aim)
    {
        Records.SoundObject s = bubble.Sound;
        if (System.Numerics.Vector3.Distance(player, bubble.Position) <= s.Radius)
        {
            // The distance between the aim point and the speaker, over the object's radius.
            float loudness = AudioLevels.Loudness(
                System.Numerics.Vector3.Distance(aim, bubble.Position), s.Radius);
            bubble.Fade = s.Flags.HasFlag(Records.SoundFlags.NoFalloff)
                ? MathF.Min(1f, bubble.Fade + 1f / 90f)
                : loudness;

            if (!s.Flags.HasFlag(Records.SoundFlags.NoPan))
                bubble.Pan = AudioLevels.Pan(bubble.Position, eye, aim, loudness);

            // For a repeating sound, Countdown is the wait before its next start. It starts at 0,
            // so the first start is at once.
            if (--bubble.Countdown <= 0)
            {
                bubble.Countdown = 0;
                if (s.Flags.HasFlag(Records.SoundFlags.Repeat))
                {
                    _audio.Stop(bubble.Handle);
                    bubble.StartNeeded = true;
                    // The waits are in seconds and are turned into frames at 60 per second.
                    bubble.Countdown = (short)((s.MinWait + _random.Float(s.MaxWait - s.MinWait)) * 60f);
                }
            }

            Update(bubble);
        }
        else if (bubble.Fade > 0f)
        {
            // Outside the radius, the bubble fades out over up to 90 frames and is then stopped.
            bubble.Fade = MathF.Max(0f, bubble.Fade - 1f / 90f);
            Update(bubble);
        }
        else if (_audio.IsPlaying(bubble.Handle))
        {
            _audio.Stop(bubble.Handle);
            // The bubble starts again once the player comes back into the radius.
            bubble.StartNeeded = true;
        }
    }

    private void Update(Bubble bubble) => bubble.Update(_audio, bubble.Sound.Flags.HasFlag(Records.SoundFlags.Music) ? _audio.MusicVolume : _audio.SoundVolume, bubble.There);
}
