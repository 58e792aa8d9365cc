/*
 * Holds a dialogue trigger's data as an immutable record. The constructor forwards the shared
 * placement values to MapObject and stores the script, stage, reference point base and name on
 * this type.
 */
using System.Numerics;


namespace DRADALIA.Plugins.Records;

/// <summary>
/// Dialogue trigger placed on a map.
/// </summary>
public sealed record DialogueObject : MapObject
{
	public DialogueObject(
		int                      Index,
		Vector3                  Position,
		float                    Radius,
		PakVariant               Pak,
		FlagGate                 Visible,
		RecordId                 Script,
		ChunkRef                 Stage,
		int                      RefPointBase,
		string                   Name
	) : base(Index, Position, Radius, Pak, Visible)
	{
		this.Script       = Script;
		this.Stage        = Stage;
		this.RefPointBase = RefPointBase;
		this.Name         = Name;
	}

	public RecordId Script { get; init; }

	public ChunkRef Stage { get; init; }

	public int RefPointBase { get; init; }

	public string Name { get; init; }

	/// <summary>
	/// Hands back all nine values in the same order as the constructor's parameters, so positional
	/// deconstruction mirrors construction. Adding a property means updating the constructor, the
	/// property list and this method together.
	/// </summary>
	public void Deconstruct(
		out int                  Index,
		out Vector3              Position,
		out float                Radius,
		out PakVariant           Pak,
		out FlagGate             Visible,
		out RecordId             Script,
		out ChunkRef             Stage,
		out int                  RefPointBase,
		out string               Name
	)
	{
		Index        = this.Index;
		Position     = this.Position;
		Radius       = this.Radius;
		Pak          = this.Pak;
		Visible      = this.Visible;
		Script       = this.Script;
		Stage        = this.Stage;
		RefPointBase = this.RefPointBase;
		Name         = this.Name;
	}
}
