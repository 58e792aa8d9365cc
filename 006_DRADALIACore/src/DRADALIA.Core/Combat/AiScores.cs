using DRADALIA.Core.Rng;

namespace DRADALIA.Core.Combat;

/// <remarks>
/// The AI's scored candidates: a list capped at <see cref="Capacity"/>, ordered with
/// <see cref="Quicksort"/>.
/// </remarks>
internal sealed class AiScores(int capacity)
{
    private List<Entry> _entries = [];

    public int Capacity { get; } = (ushort)capacity;
    public int Count => _entries.Count;
    public IReadOnlyList<Entry> Entries => _entries;
    public Entry this[int i] => _entries[i];

    public void Add(int x, int z, int slot, int score, Combatant combatant)
    {
        // Candidates beyond the capacity are not recorded.
        if (_entries.Count < Capacity) _entries.Add(new Entry(score, x, z, slot, combatant));
    }

    /// <summary>UPSORT/DOWNSORT.</summary>
    public void Sort(bool ascending, IRandom random)
    {
        if (_entries.Count >= 2)
            Quicksort.Sort(_entries,
                ascending ? (a, b) => a.Score.CompareTo(b.Score) : (a, b) => b.Score.CompareTo(a.Score),
                random);
    }

    /// <summary>PLS_BEST: drop everything below equal first place.</summary>
    public void KeepBest()
    {
        if (_entries.Count < 2) return;
        int equal = 1;
        if (_entries[1].Score == _entries[0].Score)
        {
            equal = 2;
            while (equal < _entries.Count && _entries[equal].Score == _entries[0].Score) equal++;
        }
        _entries = _entries.Slice(0, equal);
    }

    /// <summary>
    /// One scored candidate. Every figure is clipped to a byte.
    /// </summary>
    public sealed class Entry
    {
        /// <param name="score">The AIZ value, $00-$FF</param>
        public Entry(int score, int x, int z, int slot, Combatant combatant)
        {
            Score = score & 0xff;
            X = x & 0xff;
            Z = z & 0xff;
            Slot = slot & 0xff;
            Combatant = combatant;
        }

        public int Score { get; set; }
        public int X { get; set; }
        public int Z { get; set; }
        public int Slot { get; }
        public Combatant? Combatant { get; set; }

        public override string ToString() => $"({Score}, {X}, {Z}, {Slot}, {Combatant})";
    }
}
