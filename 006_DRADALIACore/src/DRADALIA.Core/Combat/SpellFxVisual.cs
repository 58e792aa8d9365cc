/*
 * Holds one spell-effect clip's sprite state: owner, optional other combatant, role, position,
 * height and alpha, with internal flags for its request, loading and playback.
 */
using System.Numerics;
using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>One clip of a spell's effect, what to draw as its sprite and where.</summary>
public sealed class SpellFxVisual
{
	internal bool Live;
	internal bool RequestPending;
	internal bool Waiting;
	internal bool Playing;
	internal bool Loaded;
	internal bool Finished;
	internal bool StopAsked;
	internal float? Strike;
	internal bool Struck;

	public Combatant? Other { get; internal set; }

	internal SpellFxVisual(int handle, SpellFxRole role, RecordId id, Combatant owner, float height)
	{
		Handle = handle;
		Role = role;
		Id = id;
		Owner = owner;
		Height = height;
	}

	public int Handle { get; }

	public SpellFxRole Role { get; }

	public RecordId Id { get; }

	public Combatant Owner { get; }

	/// <summary>
	/// Roles numbered below five count as actors, so reordering the SpellFxRole values changes this
	/// result.
	/// </summary>
	public bool IsActor => (int)Role < 5;

	public Vector3 Position { get; internal set; }

	public float Height { get; }

	public bool Played { get; internal set; }

	/// <summary>
	/// A clip shows only when it is both playing and loaded.
	/// </summary>
	public bool Showing => Playing && Loaded;

	public byte Alpha { get; internal set; }
}
