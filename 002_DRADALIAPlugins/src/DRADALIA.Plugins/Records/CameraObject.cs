/*
 * Describes a camera placed on a map as an immutable record. The constructor passes the five
 * shared placement values to MapObject and keeps the camera's own, and Deconstruct returns all
 * eight in constructor order.
 */
using System;
using System.Numerics;
using System.Text.Json.Serialization;


namespace DRADALIA.Plugins.Records;

public sealed record CameraObject : MapObject
{
	public CameraObject(
		int                      Index,
		Vector3                  Position,
		float                    Radius,
		PakVariant               Pak,
		FlagGate                 Visible,
		RecordId?                RefPoint,
		CameraFlags              Flags,
		Vector3                  Values
	)
	:
		base(Index, Position, Radius, Pak, Visible)
	{
		this.RefPoint = RefPoint;
		this.Flags = Flags;
		this.Values = Values;
	}

	/// <summary>
	/// Nullable, so a camera can be built with no reference point.
	/// </summary>
	public RecordId? RefPoint { get; init; }

	public CameraFlags Flags { get; init; }

	public Vector3 Values { get; init; }
	
	/// <summary>
	/// Duration is read from Values.Z, so Values (0, 0, 2.5) gives 2.5. JsonIgnore keeps it out of
	/// JSON, so only Values carries the number.
	/// </summary>
	[JsonIgnore]
	public float Duration => Values.Z;

	public void Deconstruct(
		out int                  Index,
		out Vector3              Position,
		out float                Radius,
		out PakVariant           Pak,
		out FlagGate             Visible,
		out RecordId?            RefPoint,
		out CameraFlags          Flags,
		out Vector3              Values
	)
	{
		Index = this.Index;
		Position = this.Position;
		Radius = this.Radius;
		Pak = this.Pak;
		Visible = this.Visible;
		RefPoint = this.RefPoint;
		Flags = this.Flags;
		Values = this.Values;
	}
}
