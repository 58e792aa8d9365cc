using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using System;
using System.Collections.Generic;


namespace DRADALIA.Core.Items;

/// <summary>
/// A container on the map: a chest, or a harvestable plant or mineral.
/// Its trap, lock, gold and loot are taken from its record and held
/// until it is opened.
/// </summary>
public sealed class Container
{
	/// <summary>
	/// The trap, lock, gold and loot are copied here, so picking, disarming and emptying change
	/// only this container's values.
	/// </summary>
	public Container(ContainerObject record)
	{
		Record = record;
		TrapLevel = record.TrapLevel;
		LockLevel = record.LockLevel;
		Gold = record.Gold;
		Loot = record.Loot;
	}

	public ContainerObject Record { get; }

	/// <summary>0 when there is no trap.</summary>
	public int TrapLevel { get; private set; }

	public int LockLevel { get; private set; }

	/// <summary>The gold inside; for a harvestable, the stock's count.</summary>
	public int Gold { get; private set; }

	/// <summary>The loot table rolled when the container is opened, if any.</summary>
	public RecordId? Loot { get; private set; }

	internal void Empty()
	{
		LockLevel = 0;
		TrapLevel = 0;
		Gold = 0;
		Loot = null;
	}

	/// <summary>
	/// The container's next step: gone when its Opened or Exploded flag is
	/// set, a harvest for plants and minerals, then the trap, the lock, or
	/// straight to opening.
	/// </summary>
	public ContainerStep Next(FlagNetwork flags)
	{
		// && binds tighter than ||, so each flag is tested only when the record names one.
		if (Record.Opened is { } opened && flags.IsSet(opened) || Record.Exploded is { } exploded && flags.IsSet(exploded))
		{
			return ContainerStep.Gone;
		}

		// Harvestables never report Trap or Lock, whatever their levels.
		if (Record.Kind is ContainerKind.Herb or ContainerKind.Spice or ContainerKind.Gem)
		{
			return ContainerStep.Harvest;
		}

		// A trap is dealt with before the lock.
		return TrapLevel != 0 ? ContainerStep.Trap : LockLevel != 0 ? ContainerStep.Lock : ContainerStep.Open;
	}

	/// <summary>Whether there is anything left to do with it: not opened or blown open.</summary>
	public bool Usable(FlagNetwork flags) => Next(flags) != ContainerStep.Gone;

	public LockResult PickLock(Party party)
	{
		var result = Containers.PickLock(party, LockLevel);
		// Only a pick clears the lock; any other result leaves it for another try.
		if (result == LockResult.Picked) LockLevel = 0;
		return result;
	}

	/// <summary>
	/// Tries to disarm the trap, which is gone either way; on failure the
	/// contents are lost, the Exploded flag is set and the party takes the
	/// damage. Null when the trap was disarmed.
	/// </summary>
	public IReadOnlyList<(Character Member, int Damage)>? Disarm(Party party, FlagNetwork flags, IRandom random)
	{
		int level = TrapLevel;
		// The trap is cleared before the roll, so it is gone whether or not disarming succeeds;
		// the local keeps its level for the damage.
		TrapLevel = 0;

		if (Containers.Disarm(party, level, random)) return null;

		Gold = 0;
		Loot = null;
		flags.TrySetAndProcess(Record.Exploded, true);
		return Containers.TrapDamage(party, level, random);
	}

	/// <summary>
	/// Opens the container: sets its Opened flag, writes its Used flag if
	/// it has one, and draws the contents.
	/// </summary>
	public (ItemPile Contents, int Gold) Open(FlagNetwork flags, ItemCatalog items, Func<RecordId, LootRecord> loot, IRandom random)
	{
		flags.TrySetAndProcess(Record.Opened, true);

		if (Record.Used is { } used)
		{
			// The Used flag is set, or cleared when the record asks for a clear.
			flags.TrySet(used.Flag, !used.Clear);
		}

		return Contents(items, loot, random);
	}

	/// <summary>
	/// The contents only: the stored gold, or the loot table's roll when
	/// there is one, and the record's own item.
	/// </summary>
	public (ItemPile Contents, int Gold) Contents(ItemCatalog items, Func<RecordId, LootRecord> loot, IRandom random)
	{
		var contents = new ItemPile(items);
		int gold = Gold;

		// a loot table replaces the gold and adds its items
		if (Loot is RecordId table)
		{
			LootRoll roll = Containers.Roll(loot(table), items.Rules, random);
			// The roll's gold replaces the stored gold rather than adding to it. Nothing here
			// changes Gold or Loot, so each call rolls afresh.
			gold = roll.Gold;
			foreach (var (item, count) in roll.Items)
			{
				contents.Add(item, count);
			}
		}

		if (Record.Item is RecordId own)
		{
			contents.Add(own, 1);
		}

		return (contents, gold);
	}

	/// <summary>
	/// Harvests the stock: writes its Used flag, set unless the write
	/// clears it, and returns the reagent grown by the share.
	/// </summary>
	public ItemPile Harvest(float share, FlagNetwork flags, ItemCatalog items)
	{
		// With no Used record the flag passed is null and the value true.
		flags.TrySetAndProcess(Record.Used?.Flag, Record.Used is not { Clear: true });
		return Reagent(share, items);
	}

	/// <summary>
	/// The reagent alone: herbs from tall plants, spice from wide ones,
	/// gemstones otherwise, the stock's count grown by the share.
	/// </summary>
	public ItemPile Reagent(float share, ItemCatalog items)
	{
		RecordId reagent = Record.Kind switch
		{
			ContainerKind.Herb => items.Rules.Herb,
			ContainerKind.Spice => items.Rules.Spice,
			_ => items.Rules.Gemstone,       // a mineral
		};

		var pile = new ItemPile(items);
		// For a harvestable, Gold holds the stock's count.
		pile.Add(reagent, Containers.Harvest(Gold, share));
		return pile;
	}
}
