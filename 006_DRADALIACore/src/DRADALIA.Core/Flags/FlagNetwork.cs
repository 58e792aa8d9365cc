using System.Globalization;
using System.IO;
using System.Numerics;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Flags;

/// <summary>
/// The flag network: the set bits for world state and the narrative, with the formulas
/// that derive the rest.
/// <para>
/// Each flag is a boolean.  A <i>state</i> flag is set by scripts; a <i>derived</i>
/// flag is computed by a formula over at most 16 other flags.
/// <see cref="Get(int)"/> recomputes the network first when it is dirty and the flag is
/// derived; <see cref="Peek"/> reads the stored value as it is.
/// </para>
/// <para>
/// <see cref="Set(int,bool)"/> marks the network dirty when a value changes and
/// <see cref="Process"/> recomputes until nothing changes; <see cref="SetBits"/> writes a
/// whole value over several flags and marks the network dirty once.
/// </para>
/// </summary>
public sealed partial class FlagNetwork
{
    /// <summary>
    /// Handles 0 and 1 are constants: Get always reads 0 as unset and 1 as set, and Set never
    /// writes them. Peek still reads their stored bytes.
    /// </summary>
    public const int False = 0;
    public const int True = 1;

    /// <summary>A compiled formula: <see cref="Inputs"/> are handles, at most 16 of them.</summary>
    private readonly record struct Formula(
        FlagFormulaKind Kind, FlagOperation Op, int Operand, int[] Inputs);

    private readonly RecordId[] _ids;
    private readonly Dictionary<RecordId, int> _handles;
    private readonly bool[] _initial;
    private readonly Formula?[] _formulas;
    private readonly int[] _derived;
    private readonly RecordId?[] _journal;
    private readonly HashSet<RecordId> _entries;
    private readonly List<RecordId> _journalOrder = [];
    private readonly int _newJournalEntry;
    private readonly byte[] _values;

    /// <summary>
    /// Builds the network from the flags every plugin defines.
    /// <para>
    /// <paramref name="loadOrder"/> ranks a flag by the order its plugins were loaded
    /// and orders the flags that are not the base game's in that order, then by name.
    /// </para>
    /// </summary>
    public FlagNetwork(
        IEnumerable<FlagRecord> flags, RecordId newJournalEntry, Func<RecordId, int>? loadOrder = null)
    {
        // The flags in the "aidyn" namespace are the base game's, and they must be
        // numbered from 0 without a gap.  Every other flag follows them.
        List<FlagRecord> all = [.. flags];
        // int.Parse throws here for a base-game key that is not a decimal number.
        List<FlagRecord> baseGame = [.. all .Where(f => f.Id.Namespace == "aidyn")
            .OrderBy(f => int.Parse(f.Id.Key, CultureInfo.InvariantCulture))];
        // Sorted by number, the i-th base flag must be flag i, so a gap or a repeated number fails
        // here.
        for (int i = 0; i < baseGame.Count; i++)
        {
            if (baseGame[i].Id != RecordId.Decimal("flag", i))
            {
                string after = i == 0 ? "the start" : $"{baseGame[i - 1].Id}";
                throw new InvalidDataException($"The base game's flags skip from {after} to {baseGame[i].Id}.");
            }
        }

        // A mod's flags are ordered by the mod that defines them and then by name.
        List<FlagRecord> modded = [.. all.Where(f => f.Id.Namespace != "aidyn")
            .OrderBy(f => loadOrder?.Invoke(f.Id) ?? 0)
            .ThenBy(f => f.Id.ToString(), StringComparer.Ordinal)];
        _ids = [.. baseGame.Concat(modded).Select(f => f.Id)];

        _handles = [];
        for (int i = 0; i < _ids.Length; i++)
        {
            // A handle is a flag's place in _ids, so the base game's flag n always has handle n. A
            // repeated id, in any namespace, fails here.
            if (!_handles.TryAdd(_ids[i], i))
                throw new InvalidDataException($"Flag {_ids[i]} is defined twice.");
        }
        // A derived flag never starts set, whatever its record says.
        _initial = [.. baseGame.Concat(modded).Select(f => f.Formula is null && f.Initial)];

        // Every journal entry a flag carries is remembered, so that a journal loaded
        // from a save keeps only the entries this network knows.
        _journal = [.. baseGame.Concat(modded).Select(f => f.Journal)];
        HashSet<RecordId> entries = [];
        foreach (RecordId entry in _journal.OfType<RecordId>()) entries.Add(entry);
        _entries = entries;

        // Compiled after _handles is filled, because each input is turned into a handle.
        _formulas = [.. baseGame.Concat(modded).Select(f => f.Formula is { } formula
            ? Compile(f.Id, formula) : (Formula?)null)];
        // In ascending handle order; Process evaluates the derived flags in this order.
        _derived = [.. Enumerable.Range(0, _ids.Length).Where(i => _formulas[i] is not null)];

        _values = new byte[_ids.Length];
        // Handle throws when the new-entry flag is not defined.
        _newJournalEntry = Handle(newJournalEntry);
        // Write sets this flag directly, and the next pass of Process would overwrite a derived
        // one with its formula.
        if (IsDerived(_newJournalEntry))
        {
            throw new InvalidDataException(
                $"The new journal entry flag, {newJournalEntry}, is derived.");
        }
        NewGame();
    }

    /// <summary>Builds the network every plugin defines, naming its journal's new entry.</summary>
    public static FlagNetwork Load(PluginSet plugins)
    {
        StateFlagsRecord state = plugins.Singleton<StateFlagsRecord>();
        // A plugin's rank is its place in the plugin list; ToDictionary throws when two manifests
        // share an id.
        Dictionary<string, int> order = plugins.Plugins
            .Select((p, i) => (p.Manifest.Id, i)).ToDictionary(p => p.Item1, p => p.Item2);
        return new FlagNetwork(
            plugins.All<FlagRecord>("flag"),
            state.NewJournalEntry,
            id => plugins.DefinedBy(id) is { } author ? order[author] : int.MaxValue);
    }

    /// <summary>The number of flags in the network.</summary>
    public int Count => _ids.Length;

    /// <summary>
    /// Whether a state flag has changed since a derived flag was recomputed, so that a
    /// read of it could see a value the formulas have not been applied to.
    /// </summary>
    public bool Dirty { get; private set; }

    /// <summary>The flag set by the most recent quest journal entry, if there has been one.</summary>
    public RecordId? NewestJournalEntry { get; set; }

    /// <summary>
    /// The quest journal entries in the order the game set their flags in, for a save
    /// file to record.
    /// </summary>
    public IReadOnlyList<RecordId> JournalOrder => _journalOrder;

    /// <summary>Whether an entry of the game's quest journal is saved in this network's flags.</summary>
    public bool HasJournalEntry(RecordId entry) => _entries.Contains(entry);

    /// <summary>Every entry the game's quest journal saves a flag for.</summary>
    public IEnumerable<RecordId> JournalEntries => _journal.OfType<RecordId>().Distinct();

    /// <summary>A flag's id, by handle.</summary>
    public RecordId Id(int handle) => _ids[handle];

    /// <summary>
    /// A flag's handle.  Handles are only meaningful within one network, and only
    /// <see cref="Get(int)"/>, <see cref="Peek"/> and <see cref="Set(int,bool)"/> accept
    /// them.
    /// </summary>
    public int Handle(RecordId id) => TryHandle(id, out int handle)
        ? handle : throw new KeyNotFoundException($"No flag {id}.");

    /// <summary>A flag's handle, if it has one.</summary>
    public bool TryHandle(RecordId id, out int handle) => _handles.TryGetValue(id, out handle);

    /// <summary>
    /// Whether a flag is set, recomputed first if a state flag has been set since a
    /// derived flag was.
    /// </summary>
    public bool Get(int handle)
    {
        if (handle is False) return false;
        if (handle is True) return true;
        // Only a derived read recomputes; a state flag's stored value is already current.
        if (Dirty && IsDerived(handle)) Process();
        return _values[handle] != 0;
    }

    /// <summary>Whether a flag is set, by id; <see cref="Get(int)"/> by handle rather than id.</summary>
    public bool Get(RecordId id) => Get(Handle(id));

    /// <summary>
    /// Whether a flag is set, recomputed first if need be, by id; a flag that is not
    /// defined is unset.
    /// </summary>
    public bool IsSet(RecordId id) => TryHandle(id, out int handle) && Get(handle);

    /// <summary>
    /// Whether a flag is stored as set, by id, without recomputing anything.  A flag
    /// that is not stored at all is unset.
    /// </summary>
    public bool IsSetAsStored(RecordId id) => TryHandle(id, out int handle)
        && handle is not False && (handle is True || Peek(handle));

    /// <summary>Whether a flag gate holds: its flag is set, or is unset when <see cref="FlagGate.Invert"/>.</summary>
    public bool Holds(FlagGate gate) => IsSet(gate.Flag) != gate.Invert;

    /// <summary>A flag's value, without recomputing a derived flag that may be stale.</summary>
    public bool Peek(int handle) => _values[handle] != 0;

    /// <summary>
    /// Sets a state flag, by handle, and does nothing to a derived one, because the
    /// correct answer would be recomputed the next time it is read.
    /// </summary>
    public void Set(int handle, bool value)
    {
        // The handles False and True are constants.
        if (handle > True && !IsDerived(handle)) Write(handle, value);
    }

    /// <summary>Sets a state flag, by id; <see cref="Set(int,bool)"/> by handle rather than id.</summary>
    public void Set(RecordId id, bool value) => Set(Handle(id), value);

    /// <summary>
    /// Sets a state flag, by id, if there is one, and does nothing to a derived flag;
    /// returns whether it set one.  For evaluating an expression written against a flag
    /// that may not be defined.
    /// </summary>
    public bool TrySet(RecordId id, bool value)
    {
        if (!TryHandle(id, out int handle)) return false;
        Set(handle, value);
        return true;
    }

    /// <summary>
    /// Sets a state flag, by id, if there is one, and does nothing to a derived flag,
    /// then recomputes the network; returns whether it set one.
    /// </summary>
    public bool TrySetAndProcess(RecordId id, bool value)
    {
        bool set = TrySet(id, value);
        Process();
        return set;
    }

    /// <summary>
    /// Sets a state flag, by id, if the id is not <see langword="null"/> and the flag is
    /// defined, and does nothing to a derived flag, then recomputes the network; returns
    /// whether it set one.
    /// </summary>
    public bool TrySetAndProcess(RecordId? id, bool value)
    {
        bool set = id is { } entry && TrySet(entry, value);
        Process();
        return set;
    }

    /// <summary>
    /// Sets a whole value over a set of flags, least significant bit first, and then
    /// marks the network dirty.  If one of the flags is derived, nothing is set.
    /// </summary>
    public void SetBits(IReadOnlyList<int> handles, int value)
    {
        // Checked before any bit is written, so a rejected call leaves every flag as it was.
        if (handles.Any(IsDerived)) return;
        foreach (int handle in handles)
        {
            // Written straight into the store rather than through Write, so a journal flag set
            // here adds no journal entry. Bits beyond the list are dropped: 5 over three handles
            // sets the first and third.
            _values[handle] = (byte)(value & 1);
            value >>= 1;
        }
        // Marked dirty even when no value changed.
        Dirty = true;
    }

    /// <summary>
    /// Sets every state flag's stored value from its initial bit, clears the derived
    /// flags and then recomputes them.
    /// </summary>
    public void NewGame()
    {
        for (int i = 0; i < _values.Length; i++) _values[i] = (byte)(_initial[i] ? 1 : 0);
        NewestJournalEntry = null;
        _journalOrder.Clear();
        Dirty = true;
        // Derived flags start cleared, so every formula's first result counts as a change and is
        // written.
        Process();
    }

    /// <summary>
    /// Sets every state flag from a save: <paramref name="plain"/> gives each value by
    /// handle, and the derived flags are recomputed afterwards.  <paramref name="journal"/>
    /// is the saved order of the journal's entries; entries this network does not know
    /// are dropped, and entries whose flags are set but that the save does not list come
    /// first.  <see cref="NewestJournalEntry"/> is cleared.
    /// </summary>
    public void Restore(Func<int, bool> plain, IReadOnlyList<RecordId>? journal = null)
    {
        for (int i = 0; i < _values.Length; i++)
        {
            // plain is asked only for state flags.
            if (!IsDerived(i)) _values[i] = (byte)(plain(i) ? 1 : 0);
        }
        Dirty = true;
        // Recomputed before the journal is rebuilt, so entries carried by derived flags are
        // counted.
        Process();

        // In handle order, each entry once.
        List<RecordId> order = [.. Enumerable.Range(0, _ids.Length)
            .Where(h => _journal[h] is not null && _values[h] != 0)
            .Select(h => _journal[h]!.Value).Distinct()];
        List<RecordId> saved = [.. (journal ?? []).Where(_entries.Contains).Distinct()];
        _journalOrder.Clear();
        // Entries whose flags are set but that the save leaves out come first. The save's own
        // order follows, and it keeps entries whose flags are now unset.
        _journalOrder.AddRange(order.Where(e => !saved.Contains(e)));
        _journalOrder.AddRange(saved);
        // Writes made while processing may have set it; a restore starts with no newest entry.
        NewestJournalEntry = null;
    }

    /// <summary>
    /// Recomputes every derived flag, in order, and again as long as any value changed.
    /// </summary>
    public void Process()
    {
        // Repeats until a whole pass changes nothing; each Write that changes a value sets Dirty
        // again.
        while (Dirty)
        {
            Dirty = false;
            // A later formula in the same pass sees the values written by earlier ones.
            foreach (int handle in _derived) Write(handle, Evaluate(_formulas[handle]!.Value));
        }
    }

    private void Write(int handle, bool value)
    {
        byte byteValue = (byte)(value ? 1 : 0);
        // An unchanged value neither dirties the network nor touches the journal.
        if (_values[handle] == byteValue) return;

        _values[handle] = byteValue;
        Dirty = true;
        // Only a flag turning on records its entry. Turning off leaves the journal order as it
        // was, and an entry stays once in the order it was first set.
        if (value && _journal[handle] is { } entry)
        {
            _values[_newJournalEntry] = 1;
            NewestJournalEntry = entry;
            if (!_journalOrder.Contains(entry)) _journalOrder.Add(entry);
        }
    }

    private bool Evaluate(Formula formula)
    {
        int set = 0;
        int count = 0;
        for (int i = 0; i < formula.Inputs.Length; i++)
        {
            if (_values[formula.Inputs[i]] != 0)
            {
                // Bit i stands for input i, so the first input listed is the least significant
                // bit.
                set |= 1 << i;
                count++;
            }
        }
        // With 16 inputs the mask is 0xFFFF. With none it is 0, so And and Not hold and Or fails.
        int mask = (1 << formula.Inputs.Length) - 1;
        // Count compares how many inputs are set; the other kind compares the inputs as a number.
        // With a and c of a, b, c set, set is 5 and count is 2.
        int bits = formula.Kind is FlagFormulaKind.Count ? count : set;
        if (formula.Kind is FlagFormulaKind.Logic)
        {
            return formula.Op switch
            {
                FlagOperation.And => (set & mask) == mask,
                FlagOperation.Or => (set & mask) != 0,
                FlagOperation.Xor => BitOperations.PopCount((uint)(set & mask)) == 1,
                FlagOperation.Not => (set & mask) == 0,
                FlagOperation.Mask => (set & mask) == formula.Operand,
                _ => false,
            };
        }
        return formula.Op switch
        {
            FlagOperation.Equal => bits == formula.Operand,
            FlagOperation.Greater => bits > formula.Operand,
            FlagOperation.Less => bits < formula.Operand,
            FlagOperation.NotEqual => bits != formula.Operand,
            _ => false,
        };
    }

    private Formula Compile(RecordId id, FlagFormula formula)
    {
        // At most sixteen inputs keep the input bits within the 16 bits the operand is checked
        // against.
        if (formula.Inputs.Count > 16 || formula.Operand is < 0 or > 0xFFFF)
        {
            throw new InvalidDataException(
                $"Flag {id} has {formula.Inputs.Count} inputs and operand {formula.Operand}; " +
                $"the most is 16 and 65535.");
        }
        return new Formula(formula.Kind, formula.Op, formula.Operand,
            [.. formula.Inputs.Select(Handle)]);
    }
}
