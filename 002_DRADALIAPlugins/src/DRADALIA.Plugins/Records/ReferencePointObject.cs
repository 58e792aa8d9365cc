/*
 * Holds a named reference point on a map as an immutable record. It passes the shared placement
 * values to MapObject and keeps its own Id, Name and optional facing.
 */
using System.Numerics;


namespace DRADALIA.Plugins.Records;

public sealed record ReferencePointObject : MapObject
{
	public ReferencePointObject(
		int                      Index,
		Vector3                  Position,
		float                    Radius,
		PakVariant               Pak,
		FlagGate                 Visible,
		int                      Id,
		string                   Name,
		Vector3?                 Facing
	) : base(Index, Position, Radius, Pak, Visible)
	{
		this.Id   = Id;
		this.Name = Name;
		this.Facing = Facing;
	}

	public int Id { get; init; }

	public string Name { get; init; }

	/// <summary>
	/// Null when the point has no facing. Because this is a nullable Vector3, record equality
	/// treats two points as equal here only if both lack a facing or both hold the same vector.
	/// </summary>
	public Vector3? Facing { get; init; }

	public void Deconstruct(
		out int                  Index,
		out Vector3              Position,
		out float                Radius,
		out PakVariant           Pak,
		out FlagGate             Visible,
		out int                  Id,
		out string               Name,
		out Vector3?             Facing
	)
	{
		Index    = this.Index;
		Position = this.Position;
		Radius   = this.Radius;
		Pak      = this.Pak;
		Visible  = this.Visible;
		Id       = this.Id;
		Name     = this.Name;
		Facing   = this.Facing;
	}
}
