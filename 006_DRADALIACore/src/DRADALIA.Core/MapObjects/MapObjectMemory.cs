using DRADALIA.Plugins;

namespace DRADALIA.Core.MapObjects;

/// <summary>
/// What an object remembers about itself while out of sight.
/// </summary>
public readonly record struct Memory(RecordId MapObject, MemoryKind Kind, int Skill = 0);

/// <summary>
/// One remembered value and its lifetime.
/// </summary>
public sealed class MemoryEntry(Memory key, int value, int lifetime)
{
	public Memory Key { get; } = key;

	public int Value { get; set; } = value;

	/// <summary>Seconds left, kept to a signed byte.</summary>
	public int Lifetime { get; set; } = (sbyte)lifetime;
}

/// <summary>
/// A small table of remembered values that expire over time.
/// </summary>
public sealed class MapObjectMemory
{
	public const int Slots = 19;

	public const int Long = 10;

	public const int Short = 3;

	public const int PutOutLoads = 16;

	private readonly List<MemoryEntry> _entries = [];

	public IReadOnlyList<MemoryEntry> Entries => _entries;

	public MemoryEntry? Find(Memory key) => _entries.FirstOrDefault(e => e.Key == key);

	/// <summary>Recalls a value, refreshing its lifetime.</summary>
	public bool TryRecall(Memory key, out int value)
	{
		var entry = Find(key);
		if (entry is null) {
			value = 0;
			return false;
		}

		entry.Lifetime = Long;
		value = entry.Value;
		return true;
	}

	/// <summary>Remembers one as a new entry.</summary>
	/// <remarks>
	/// With the table full, the beaten entries go first, then the random lines, then everything.
	/// </remarks>
	public MemoryEntry Remember(Memory key, int value = 0, int lifetime = Long)
	{
		_misses++;
		if (_entries.Count < Slots) {
			_misses = 0;
			var entry = new MemoryEntry(key, value, lifetime);
			_entries.Add(entry);
			return entry;
		}

		switch (_misses) {
		case 1: _entries.RemoveAll(e => e.Key.Kind is MemoryKind.Beaten); break;
		case 2: _entries.RemoveAll(e => e.Key.Kind is MemoryKind.RandomLine); break;
		case 3: _entries.Clear(); break;
		}
		return Remember(key, value, lifetime);
	}

	/// <summary>Ticks every entry by a second, forgetting the expired ones.</summary>
	public void Age()
	{
		foreach (var entry in _entries) entry.Lifetime = (sbyte)(entry.Lifetime - 1);
		_entries.RemoveAll(e => e.Lifetime < 1);
	}

	/// <summary>Removes one.</summary>
	public bool Forget(Memory key) => _entries.RemoveAll(e => e.Key == key) > 0;

	/// <summary>Wipes the whole table.</summary>
	public void Clear()
	{
		_entries.Clear();
		_misses = 0;
	}

	private int _misses;
}
