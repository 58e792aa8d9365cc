using System;
using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>
/// A missile flying from a spell's caster to a combatant one tick a step: along a straight line between the two,
/// carried up in a sine arc by how far along it is, and turning about its direction of flight.
/// </summary>
public sealed class MissileFlight
{
	public MissileFlight(RecordId scene, Vector3 from, Vector3 to, float speed, float scale, float turn, float spin = 0)
	{
		Scene = scene;
		From = from;
		Position = from;
		Scale = scale;
		Turn = turn;
		Spin = spin;

		var way = to - from;
		Length = way.Length();
		// A zero-length flight gets no direction, so it never moves and has landed from the start.
		Way = Length > 0 ? way / Length : Vector3.Zero;

		// The per-tick step: the speed adjusted by the distance up to forty, then clamped between 0.05 and 0.5.
		bool near = Length <= 40;
		// Up to forty the distance adds between -2 and +2, and beyond it always +2, so the two
		// sides meet at forty. Speed 5 over 20 gives a step of 5, so 0.25 a tick.
		float step = speed + (near ? Length / 40 * 4 - 2 : 2);
		// A step above ten gives 0.5 and one below one gives 0.05; between them, five-hundredths
		// of the step.
		PerTick = step > 10 ? 0.5f : step >= 1 ? step * 0.05f : 0.05f;

		// The arc's height: the speed's lack from ten, adjusted by the distance likewise, then clamped between 0.7 and 7.
		float rise = 10 - speed + (near ? Length / 40 * 8 - 4 : 4);
		Arc = rise > 10 ? 7 : rise >= 1 ? rise * 0.7f : 0.7f;
	}

	/// <summary>The missile's scene.</summary>
	public RecordId Scene { get; }

	public Vector3 From { get; }

	/// <summary>Its current point along the line.</summary>
	public Vector3 Position { get; private set; }

	/// <summary>Unit: direction of travel.</summary>
	public Vector3 Way { get; }

	/// <summary>The straight-line distance between the ends.</summary>
	public float Length { get; }

	/// <summary>How far along that it moves each tick, at least five-hundredths.</summary>
	public float PerTick { get; }

	/// <summary>The height the arc's middle reaches over the straight line.</summary>
	public float Arc { get; }

	public float Scale { get; }

	/// <summary>Turning about its direction of flight, in degrees.</summary>
	public float Turn { get; private set; }

	/// <summary>Added to <see cref="Turn"/> each tick, in degrees.</summary>
	public float Spin { get; }

	/// <summary>
	/// The model's orientation for this tick: <see cref="Turn"/> of rotation about its own nose, then that nose along
	/// <see cref="Way"/>, so it rolls about its axis while it flies.
	/// </summary>
	public Matrix4x4 Rotation => Matrix4x4.CreateRotationZ(Turn * float.Pi / 180f) * Align(Way);

	/// <summary>
	/// Turns a model nosed along -Z onto <paramref name="way"/>; the identity when the way has no horizontal part.
	/// </summary>
	private static Matrix4x4 Align(Vector3 way)
	{
		var horizontal = MathF.Sqrt(way.X * way.X + way.Z * way.Z);
		// Straight up or down has no horizontal heading to turn by, and dividing by zero is
		// avoided.
		if (horizontal == 0) return Matrix4x4.Identity;
		return new(
			-way.Z / horizontal, 0, way.X / horizontal, 0,
			-way.Y * way.X / horizontal, horizontal, -way.Y * way.Z / horizontal, 0,
			-way.X, -way.Y, -way.Z, 0,
			0, 0, 0, 1);
	}

	/// <summary>Travelled along <see cref="Way"/> so far.</summary>
	public float Travelled { get; private set; }

	/// <summary>Whether it has reached the far end — whatever is to be done there is its caller's to do.</summary>
	public bool Landed => Travelled >= Length;

	/// <summary>
	/// Where to draw it this tick: along <see cref="Position"/> by how far along it is, risen <see cref="Arc"/> up and
	/// back down.
	/// </summary>
	public Vector3 Drawn => Position + new Vector3(0, Arc * MathF.Sin(Length > 0 ? Travelled / Length * float.Pi : 0), 0);

	/// <summary>Advances one tick, unless it has already landed.</summary>
	public void Tick()
	{
		// A landed missile holds still, so a caller may go on ticking it.
		if (Landed) return;
		Position += Way * PerTick;
		Travelled += PerTick;
		Turn += Spin;
	}
}
