using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Lights
{
    // The short-lived lights of the level, such as fires and the flashes of explosions. Holds at most `Slots` of
    // them, each let go when its time runs out.
    public sealed class DynamicLights
    {
        public const int Slots = 16;

        public int Count { get; private set; }
        public IEnumerable<PointLight> Lit => _lights.OfType<PointLight>();

        // Lights one for the given number of ticks, or none when every slot is taken.
        public PointLight? Add(int ticks, Vector3 position, float radius, LightKind kind, float speed, Rgba from, Rgba to)
        {
            // Count equals the number of filled slots, so below Slots IndexOf always finds a free
            // one.
            if (Slots <= Count) return null;
            var at = Array.IndexOf(_lights, null);
            var light = new PointLight(position, radius, kind, speed, from, to);
            _lights[at] = light;
            _life[at] = ticks;
            Count++;
            return light;
        }

        readonly PointLight?[] _lights = new PointLight[Slots];
        readonly int[] _life = new int[Slots];

        // Counts the ticks off every light's life and lets a light go when its time is out.
        public void Step(int ticks)
        {
            for (var i = 0; i < Slots; i++)
            {
                // A light added with zero or fewer ticks is passed over here and stays lit until
                // Clear.
                if (_lights[i] is null || _life[i] <= 0) continue;
                _life[i] -= ticks;
                if (_life[i] <= 0)
                {
                    _lights[i] = null;
                    Count--;
                }
            }
        }

        // Whether the light is one of these, still lit.
        public bool IsLit(PointLight light) => Array.IndexOf(_lights, light) >= 0;

        public void Clear()
        {
            Array.Clear(_lights);
            Count = 0;
        }

        // The flare of an explosion: one lasting fire light, three brief ones and the burst.
        public void Explosion(Vector3 at)
        {
            // Uses five slots. When fewer are free, the later lights are dropped.
            FireLight(at, 600);
            for (var i = 0; i < 3; i++) FireLight(at, 60);
            BurstLight(at);
        }

        // The flame of a fire. It flickers warm.
        public PointLight? FireLight(Vector3 at, int ticks) => Add(ticks, at, 5f, LightKind.Random, 0.75f, new Rgba(96, 0, 0, 0), new Rgba(255, 255, 0, 0));

        // The flash of an explosion. It flares bright and dies at once.
        public PointLight? BurstLight(Vector3 at) => Add(120, at, 10f, LightKind.Alternate, 4f, new Rgba(255, 128, 0, 0), default);
    }

    // A light of the level, with a place, a reach and a colour that may move between two.
    public sealed class PointLight
    {
        Rgba _from, _to;

        public PointLight(Vector3 position, float radius, LightKind kind, float speed, Rgba from, Rgba to, bool occludable = false, bool facesCamera = false)
        {
            Position = position;
            Radius = radius;
            Kind = kind;
            Speed = speed;
            _from = from;
            _to = to;
            Occludable = occludable;
            FacesCamera = facesCamera;
            // A moving one has no colour until it's first stepped.
            Working = kind is LightKind.Static ? from : default;
        }

        public static PointLight For(LightObject light, Vector3 origin) => new(origin + light.Position, light.Radius, light.Kind, light.Speed, light.From, light.To, light.Occludable, light.FacesCamera);
        public Vector3 Position { get; internal set; }
        public float Radius { get; }
        public LightKind Kind { get; }
        public float Speed { get; }
        public bool Occludable { get; }
        public bool FacesCamera { get; }
        public Rgba Working { get; internal set; }

        internal long Frame { get; set; }

        // A moving light's place along its course, and for an irregular one the place it's heading for.
        public float Phase { get; private set; }
        public float Target { get; private set; }

        // Goes on the move by however long it has been since it was stepped, so the pace of it is the same at every
        // rate the game's stepped at.
        public void Step(int ticks, IRandom random)
        {
            switch (Kind)
            {
                case LightKind.Static:
                    Working = _from;
                    break;
                case LightKind.Alternate:
                    // A sweep takes Speed × 30 ticks, so Speed 4 takes 120. Past 1 the colours
                    // swap, so the light runs back and forth between them.
                    Phase += 1f / (Speed * 30f) * ticks;
                    if (Phase > 1)
                    {
                        (_from, _to) = (_to, _from);
                    }
                    Phase = Wrap(Phase, 1);
                    Working = Blend(_from, _to, Phase);
                    break;
                case LightKind.Sine:
                    // A full cycle of 360 degrees takes Speed × 60 ticks. 0.017453 turns degrees
                    // into radians, and (sin + 1) / 2 keeps the share between 0 and 1.
                    Phase = Wrap(Phase + 360f / (Speed * 60f) * ticks, 360);
                    Working = Blend(_from, _to, (MathF.Sin(Phase * 0.017453f) + 1) / 2);
                    break;
                case LightKind.Random:
                    // The phase moves toward Target at 1 / (Speed × 60) per tick, so at Speed 0.75
                    // it takes 45 ticks to cross from 0 to 1. On arriving it draws a new target.
                    var step = 1f / (Speed * 60f) * ticks;
                    if (MathF.Abs(Phase - Target) < step)
                    {
                        Phase = Target;
                        Target = random.Float(1f);
                    }
                    else
                    {
                        Phase += Target < Phase ? -step : step;
                    }
                    Working = Blend(_from, _to, Phase);
                    break;
            }
        }

        // A colour in the proportion of `share` of `to` to the rest of `from`, channel by channel.
        public static Rgba Blend(Rgba from, Rgba to, float share)
        {
            share = Math.Clamp(share, 0, 1);
            // Truncates toward from. Going from 96 to 255 at a share of 0.5 gives 96 + 79 = 175.
            byte Take(byte a, byte b) => (byte)(a + (int)((b - a) * share));
            return new Rgba(Take(from.R, to.R), Take(from.G, to.G), Take(from.B, to.B), Take(from.A, to.A));
        }

        // A colour with every one of its channels scaled.
        public static Rgba Scale(Rgba colour, float scale)
        {
            byte Take(byte c) => ColorBytes.Single(c * scale);
            return new Rgba(Take(colour.R), Take(colour.G), Take(colour.B), Take(colour.A));
        }

        // Folds a moving light's phase back into its period by one period either way.
        static float Wrap(float x, float period)
        {
            if (x < 0) x += period;
            if (x > period) x -= period;
            return x;
        }
    }

    // A light from a direction, its colour in the range zero to one.
    public readonly record struct DirectionalLight(Vector3 Colour, Vector3 Toward);

    // Keeps the brightest of the directional lights in a scene, up to `Max`; the first `Kept` of them are never
    // replaced.
    public sealed class SceneLights
    {
        /// <summary>
        /// Once full, a new light replaces the dimmest one from Kept onward, and only when that one
        /// is strictly dimmer. With Kept at Max or above, nothing is replaced.
        /// </summary>
        public const int BodyMax = 4, ActorMax = 2;

        readonly List<(Rgba colour, Vector3 toward)> _lights = new();

        public SceneLights(int max) => Max = max;

        public int Max { get; }
        public int Kept { get; set; }
        public int Count => _lights.Count;

        public void Add(Rgba colour, Vector3 toward)
        {
            if (_lights.Count < Max)
            {
                _lights.Add((colour, toward));
                return;
            }
            var at = -1;
            var dimmest = Brightness(colour);
            for (var i = Kept; i < _lights.Count; i++)
            {
                var seen = Brightness(_lights[i].colour);
                if (seen < dimmest) (dimmest, at) = (seen, i);
            }
            if (0 <= at) _lights[at] = (colour, toward);
        }

        // The lights past the first `skip` of them, their colours scaled to the range zero to one.
        public IReadOnlyList<DirectionalLight> After(int skip)
        {
            var light = new List<DirectionalLight>();
            // The alpha is dropped, and channels of 0 to 255 become 0 to 1.
            light.AddRange(_lights.Skip(skip).Select(l => new DirectionalLight(new Vector3(l.colour.R, l.colour.G, l.colour.B) / 255f, l.toward)));
            return light.AsReadOnly();
        }

        public void Clear()
        {
            _lights.Clear();
            // Kept is reset too, so nothing stays protected after a clear.
            Kept = 0;
        }

        /// <summary>
        /// A sum of squared channels, so (255, 128, 0) gives 65025 + 16384 = 81409. Alpha doesn't
        /// count.
        /// </summary>
        static int Brightness(Rgba c) => (c.R * c.R) + (c.G * c.G) + (c.B * c.B);
    }
}
