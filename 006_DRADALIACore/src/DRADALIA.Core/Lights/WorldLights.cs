using DRADALIA.Core.Flags;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins.Records;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;


namespace DRADALIA.Core.Lights;

/// <summary>
/// Everything that lights the world: the loaded maps' own lights, the
/// dynamic ones, the moon and the sun. Each light is stepped once a frame
/// when it is first gathered.
/// </summary>
public sealed class WorldLights
{
	/// <summary>
	/// Each array is in the order of the map's LightObjects; In pairs them by that order.
	/// </summary>
	private readonly Dictionary<LoadedMap, PointLight[]> _maps = [];

	public WorldLights(IRandom random)
	{
		_random = random;
	}

	private IRandom _random;

	public DynamicLights Dynamic { get; } = new();

	/// <summary>A counter that turns once a frame.</summary>
	public long Frame { get; private set; }

	/// <summary>Ticks this frame, for the lights that change over time.</summary>
	public int Ticks { get; private set; } = 1;

	/// <summary>Dimming folded into every light's colour as it is gathered.</summary>
	public float Fade { get; set; } = 1;

	public Vector3 Eye { get; set; }

	public CollisionWorld? World { get; set; }

	/// <summary>Whether the sun lights the scene from above.</summary>
	public bool Sun { get; set; }

	/// <summary>The moon's direction, its Y the height, when it is up.</summary>
	public Vector3? Moon { get; set; }

	/// <summary>
	/// The moon's light colour for its height, fade and tint: the first and
	/// last channels dark, the middle two at the glow.
	/// </summary>
	public static Rgba MoonLight(float height, float fade, float tint)
	{
		// Height 0.5 with fade and tint 1 gives 100; a tint of 0 gives a dark moon.
		byte glow = (byte)(int)(height * 200f * fade * tint);
		return new Rgba(0, glow, glow, 0);
	}

	public void Load(LoadedMap map)
	{
		PointLight[] lights = (from l in map.Record.Objects.OfType<LightObject>()
							   select PointLight.For(l, map.Origin)).ToArray();
		_maps[map] = lights;
	}

	public void Unload(LoadedMap map)
	{
		_maps.Remove(map);
	}

	/// <summary>Each of a map's lights, and whether that one is active.</summary>
	public IEnumerable<(PointLight Light, bool On)> In(LoadedMap map)
	{
		if (!_maps.TryGetValue(map, out PointLight[]? lights))
		{
			yield break;
		}

		int i = 0;
		foreach (LightObject light in map.Record.Objects.OfType<LightObject>())
		{
			yield return (lights[i++], map.IsActive(light.Index));
		}
	}

	/// <summary>Advances the frame counter and steps the dynamic lights.</summary>
	public void BeginFrame(int ticks)
	{
		// The counter moves before anything is stepped, so each light steps at most once in the
		// new frame.
		Frame++;
		Ticks = ticks;
		Dynamic.Step(ticks);
	}

	/// <summary>The lights on a body: the moon, the dynamic lights, and the map's own lights near it.</summary>
	/// <param name="map">The map the body stands in, whose lights are looked up in its grid.</param>
	/// <param name="party">Whether the map's own lights are cast.</param>
	/// <param name="tint">How strongly the moon's glow is tinted.</param>
	public IReadOnlyList<DirectionalLight> ForBody(Vector3 centre, LoadedMap? map, bool party, float tint = 0)
	{
		var scene = Begin(4);

		if (Moon is Vector3 moon)
		{
			scene.Add(MoonLight(moon.Y, Fade, tint), moon);
			scene.Kept++;
		}

		AddNear(scene, centre, Dynamic.Lit.Select(l => (l, true)));

		// In yields nothing for a map not loaded here, so the shortlist would be empty.
		if (party && map?.Record.Grid is not null && _maps.ContainsKey(map))
		{
			(PointLight Light, bool On)[] lights = In(map).ToArray();
			// Maps a light's Index to its place in the array; ToDictionary throws on a duplicate
			// Index. Grid indices not found here are dropped.
			Dictionary<int, int> byIndex = map.Record.Objects.OfType<LightObject>()
				.Select((o, i) => (o.Index, i))
				.ToDictionary(p => p.Index, p => p.Item2);

			IEnumerable<(PointLight, bool)> shortlist = map.Record.Grid.At(centre - map.Origin)
				.Where(byIndex.ContainsKey)
				.Select(i => lights[byIndex[i]]);
			AddNear(scene, centre, shortlist);
		}

		return scene.After(Sun ? 1 : 0);
	}

	/// <summary>
	/// What lights one actor: the dynamic lights and the map's own lights
	/// within their reach of it.
	/// </summary>
	public IReadOnlyList<DirectionalLight> ForActor(Vector3 origin, LoadedMap? map)
	{
		var scene = Begin(2);
		var lights = Dynamic.Lit.Select(l => (l, true));
		AddNear(scene, origin, lights);
		if (map is not null)
		{
			AddNear(scene, origin, In(map));
		}
		return scene.After(scene.Kept);
	}

	private SceneLights Begin(int max)
	{
		var scene = new SceneLights(max);
		if (Sun)
		{
			scene.Add(default, Vector3.UnitY);
			scene.Kept = 1;
		}

		return scene;
	}

	public void AddNear(SceneLights scene, Vector3 at, IEnumerable<(PointLight Light, bool On)> lights)
	{
		foreach ((PointLight light, bool on) in lights)
		{
			if (!on)
			{
				continue;
			}

			CollisionWorld? world = World;
			if (light.Occludable && world is not null && SpherePhysics.Sweep(world, light.Position, at, 0.25f, true, out _, out _, null))
			{
				continue;
			}

			float distance = Vector3.Distance(at, light.Position);
			if (distance >= light.Radius)
			{
				continue;
			}

			// A light may be gathered for many bodies a frame; only the first steps it.
			if (light.Frame < Frame)
			{
				light.Frame = Frame;
				light.Step(Ticks, _random);
			}

			Vector3 toward = (light.FacesCamera ? Eye : light.Position) - at;
			// A light at the very point would make Normalize give NaN, so it shines from above
			// instead.
			toward = toward.Length() < 1e-6f ? Vector3.UnitY : Vector3.Normalize(toward);

			// Linear fall-off: 3 away from a light of radius 12 keeps 0.75 of its colour, then the
			// fade is applied.
			var colour = PointLight.Scale(PointLight.Scale(light.Working, (light.Radius - distance) / light.Radius), Fade);
			scene.Add(colour, toward);
		}
	}
}
