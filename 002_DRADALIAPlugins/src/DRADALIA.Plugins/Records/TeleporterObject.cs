/*
 * Describes a teleporter on a map as an immutable record. The constructor passes the five shared
 * placement values to MapObject and stores twelve more covering its destination, its arrival and
 * camera records, and its lock, trap and secret settings. Deconstruct returns all seventeen values
 * in constructor order, so the constructor, the properties and Deconstruct must change together.
 */
using System.Numerics;


namespace DRADALIA.Plugins.Records;

public sealed record TeleporterObject : MapObject
{
	public TeleporterObject(
		int                    Index,
		Vector3                Position,
		float                  Radius,
		PakVariant             Pak,
		FlagGate               Visible,
		ChunkRef               Destination,
		RecordId?              Arrival,
		RecordId?              Camera,
		int                    LockLevel,
		RecordId?              LockFlag,
		RecordId?              PickedFlag,
		int                    TrapLevel,
		RecordId?              TrapFlag,
		RecordId?              DisarmFlag,
		RecordId?              SecretFlag,
		int                    SecretLevel,
		string                 Name
	)
	:
		base(Index, Position, Radius, Pak, Visible)
	{
		this.Destination = Destination;
		this.Arrival = Arrival;
		this.Camera = Camera;
		this.LockLevel = LockLevel;
		this.LockFlag = LockFlag;
		this.PickedFlag = PickedFlag;
		this.TrapLevel = TrapLevel;
		this.TrapFlag = TrapFlag;
		this.DisarmFlag = DisarmFlag;
		this.SecretFlag = SecretFlag;
		this.SecretLevel = SecretLevel;
		this.Name = Name;
	}

	/// <summary>
	/// Declared non-nullable, unlike Arrival, Camera and the flag references, which may each be
	/// null.
	/// </summary>
	public ChunkRef Destination { get; init; }

	public RecordId? Arrival { get; init; }

	public RecordId? Camera { get; init; }

	/// <summary>
	/// The three levels are plain ints with no range check in this type, so any value, negatives
	/// included, is stored as given.
	/// </summary>
	public int LockLevel { get; init; }

	public RecordId? LockFlag { get; init; }

	public RecordId? PickedFlag { get; init; }

	public int TrapLevel { get; init; }

	public RecordId? TrapFlag { get; init; }

	public RecordId? DisarmFlag { get; init; }

	public RecordId? SecretFlag { get; init; }

	public int SecretLevel { get; init; }

	public string Name { get; init; }

	/// <summary>
	/// Out parameters follow the constructor's order, so positional deconstruction yields values in
	/// the order they were passed in. Reordering only one of the two would silently swap same-typed
	/// values such as the RecordId? fields.
	/// </summary>
	public void Deconstruct(
		out int                Index,
		out Vector3            Position,
		out float              Radius,
		out PakVariant         Pak,
		out FlagGate           Visible,
		out ChunkRef           Destination,
		out RecordId?          Arrival,
		out RecordId?          Camera,
		out int                LockLevel,
		out RecordId?          LockFlag,
		out RecordId?          PickedFlag,
		out int                TrapLevel,
		out RecordId?          TrapFlag,
		out RecordId?          DisarmFlag,
		out RecordId?          SecretFlag,
		out int                SecretLevel,
		out string             Name
	)
	{
		Index = this.Index;
		Position = this.Position;
		Radius = this.Radius;
		Pak = this.Pak;
		Visible = this.Visible;
		Destination = this.Destination;
		Arrival = this.Arrival;
		Camera = this.Camera;
		LockLevel = this.LockLevel;
		LockFlag = this.LockFlag;
		PickedFlag = this.PickedFlag;
		TrapLevel = this.TrapLevel;
		TrapFlag = this.TrapFlag;
		DisarmFlag = this.DisarmFlag;
		SecretFlag = this.SecretFlag;
		SecretLevel = this.SecretLevel;
		Name = this.Name;
	}
}
