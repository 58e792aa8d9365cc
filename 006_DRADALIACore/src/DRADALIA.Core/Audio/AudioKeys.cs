using System.Numerics;
using DRADALIA.Core.Actors;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Audio;

/// <summary>
/// The sound table's keys: footsteps by the body's surface, the profile's keys
/// (falling back to the weapon's sounds), and a queued cast sound.
/// Loudness falls off linearly over 30 units; nothing beyond 50 is heard.
/// </summary>
public sealed class AudioKeys
{
    public AudioKeys(GameAudio audio, SoundsRecord sounds, IRandom random)
    { _audio = audio; _sounds = sounds; _random = random; }

    /// <summary>The eye the bodies hear from – the camera's position.</summary>
    public Vector3 Eye { get; set; }
    /// <summary>The point sound is centred on – the player.</summary>
    public Vector3 Aim { get; set; }

    /// <summary>Hear the animation, when it is one with keys.</summary>
    public IRootMotion Sounding(IRootMotion animation, BodyAudio? body, BodySounds? profile,
        CollisionSphere? sphere)
        => animation is IActorMotion actor ? Sounding(actor, body, profile, sphere) : animation;

    /// <summary>Hear an actor's animation at the position it steps on.</summary>
    public IActorMotion Sounding(IActorMotion animation, BodyAudio? body, BodySounds? profile,
        CollisionSphere? sphere)
        => body is null || sphere is null ? animation : new SoundingMotion(this, animation, body, profile, sphere);

    public void Process(BodyAudio body, BodySounds? profile, int request, int frame, int length,
        Vector3 position, int surface, Vector3 eye, Vector3 aim)
    {
        // The request is taken only on a state's first frame, so keys for the rest of the state
        // match the request that started it.
        if (frame == 1) body.Request = request;
        // Values below 3, including the 0 passed while the sphere is off the ground, keep the last
        // surface heard.
        if (surface >= 3) body.Surface = surface;
        // The request and surface above are kept even for bodies out of reach.
        if (Vector3.Distance(position, aim) > Reach) return;
        var (volume, pan) = VolumeAndPan(position, eye, aim);
        if (volume == 0 || profile is null || profile.Kind == 0) return;
        var kind = _sounds.Kinds.ElementAtOrDefault(profile.Kind);
        if (kind is not null && kind.Surfaces.ElementAtOrDefault(body.Surface) is { } footstep)
        {
            // The footstep's volume is scaled by its kind's loudness. A zero result plays no
            // footstep.
            var loudness = (byte)(volume * (double)kind.Loudness);
            if (loudness != 0)
            foreach (var key in footstep.Keys)
                if (Reached(key, body.Request, frame, length)) Play(body, key.Sounds, loudness, pan);
        }
        foreach (var key in profile.Keys)
        {
            // Only the first key reached on this frame plays, and a key with no sounds falls back
            // to the body's weapon sounds.
            if (!Reached(key, body.Request, frame, length)) continue;
            var choice = key.Sounds.Count > 0 ? key.Sounds : body.Weapon;
            if (choice is { Count: > 0 }) Play(body, choice, volume, pan);
            break;
        }
        // The queued cast sound plays once, on the cast request, and is then cleared.
        if (body.Cast is { } cast && body.Request == CastRequest)
        {
            Play(body, [cast], volume, pan);
            body.Cast = null;
        }
    }

    /// <summary>The 65500-divided frame fraction, with 0 meaning the first frame.</summary>
    public static bool Reached(SoundKey key, int request, int frame, int length)
        => key.Request == request
           && frame == ((ushort)(int)(key.Frac / WholeFrac * length) is var offset && offset == 0 ? 1 : offset);

    /// <summary>
    /// Loudness falls off over 30 units from the aim; pan is taken around the eye
    /// and narrows toward the centre within 15 units.
    /// </summary>
    public static (byte Volume, byte Pan) VolumeAndPan(Vector3 position, Vector3 eye, Vector3 aim)
    {
        var distance = Vector3.Distance(position, aim);
        // Loudness goes negative past the radius, so it is floored at 0. At 15 units the volume is
        // 0.5 and the pan is unnarrowed.
        var loudness = MathF.Max(AudioLevels.Loudness(distance, Hearing), 0);
        var pan = AudioLevels.Pan(position, eye, aim, MathF.Max(AudioLevels.Loudness(distance, PanReach), 0));
        return (AudioLevels.LoudnessByte(loudness), AudioLevels.PanByte(pan));
    }

    void Play(BodyAudio body, IReadOnlyList<RecordId> choices, byte volume, byte pan)
    {
        var file = choices[(int)_random.Below((uint)choices.Count)];
        var loudness = (byte)(volume * _audio.SoundVolume);
        // Sounds alternate between two slots. Each play stops the older sound, so at most two
        // overlap per body.
        body.Slot ^= 1;
        _audio.Stop(body.Slots[body.Slot]);
        body.Slots[body.Slot] = loudness == 0 ? default : _audio.Start(file, loudness, pan, false);
    }

    sealed class SoundingMotion(AudioKeys keys, IActorMotion animation, BodyAudio body, BodySounds profile,
        CollisionSphere sphere) : IActorMotion
    {
        public int StateLength => animation.StateLength;
        public int Frame => animation.Frame;
        public bool Entered => animation.Entered;
        public float Tick(int request)
        {
            var distance = animation.Tick(request);
            // While not touching, surface 0 is passed so the stored surface is kept.
            keys.Process(body, profile, request, animation.Frame, animation.StateLength, sphere.Position,
                sphere.Touching ? sphere.Surface : 0, keys.Eye, keys.Aim);
            return distance;
        }
    }

    public const float Hearing = 30;
    public const float PanReach = 15;
    public const float Reach = 50;
    public const float WholeFrac = 65500;
    public const int CastRequest = 5;
    GameAudio _audio = null!;
    SoundsRecord _sounds = null!;
    IRandom _random = null!;
}

/// <summary>Shared levels: the falloff shapes and the mixer's 90-tick fade.</summary>
public static class AudioLevels
{
    public const int FadeTicks = 90;
    /// <summary>The first loop's length in milliseconds.</summary>
    public const int FirstDurationMs = 2000;

    public static float Loudness(float distance, float radius) => 1f - distance / radius;

    public static byte Volume(float fade, float volume, float level)
        => ColorBytes.Single(Math.Clamp((int)(fade * volume * 255d), 0, 255) * level);

    public static byte PanByte(float pan) => (byte)Math.Clamp((int)PanScaled(pan), 0, 255);
    public static byte LoudnessByte(float loudness) => ColorBytes.Double(loudness * 255d);
    /// <summary>
    /// A pan of -1 maps to 0, 0 maps to 127 and 1 maps to 255.
    /// </summary>
    static double PanScaled(float pan) => (pan + 1) * 0.5 * 255;

    /// <summary>The sine of the angle from the aim to the position around the eye, narrowed toward the centre by the loudness.</summary>
    public static float Pan(Vector3 position, Vector3 eye, Vector3 aim, float loudness)
    {
        var from = new Vector2(aim.X - eye.X, aim.Z - eye.Z);
        var to = new Vector2(position.X - eye.X, position.Z - eye.Z);
        // A zero-length vector can't be normalized, so that case is centred.
        if (from.LengthSquared() == 0 || to.LengthSquared() == 0) return 0;
        from = Vector2.Normalize(from);
        to = Vector2.Normalize(to);
        return (from.X * to.Y - from.Y * to.X) * (1 - loudness);
    }
}
