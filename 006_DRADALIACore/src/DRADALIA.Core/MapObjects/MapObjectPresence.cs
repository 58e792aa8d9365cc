/*
 * Decides from flag state whether a map object is present: its optional visibility gate is checked
 * first, then a per-kind rule applies to monster parties and containers. Flags are read through a
 * caller-supplied predicate.
 */
using System.Numerics;

using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

public static class MapObjectPresence
{
	/// <summary>Whether a flag gate is satisfied.</summary>
	public static bool Holds(FlagGate gate, Func<RecordId, bool> isSet) => isSet(gate.Flag) != gate.Invert;

	/// <summary>Whether an object is there, by flags.</summary>
	public static bool There(MapObject o, Func<RecordId, bool> isSet)
	{
		// A failed visibility gate hides an object of any kind, whatever its other flags say.
		if (o.Visible is { } gate && !Holds(gate, isSet)) return false;

		// A monster party with dialogue stays after its used flag is set. Containers up to Barrel
		// vanish once opened or exploded. Other containers follow only their enabled gate.
		return o switch
		{
			MonsterPartyObject p => (p.Enabled is null || Holds(p.Enabled, isSet))
				&& (p.Dialogue.HasValue || o.Used is null || !isSet(o.Used.Flag)),
			ContainerObject { Kind: <= ContainerKind.Barrel } c =>
				(c.Opened is not { } opened || !isSet(opened))
				&& (c.Exploded is not { } exploded || !isSet(exploded)),
			ContainerObject c => c.Enabled is not { } enabled || Holds(enabled, isSet),
			_ => true
		};
	}
}
