namespace DRADALIA.Core.Characters;

public sealed class CharacterStats
{
    private readonly CharacterRules _rules;
    /// <summary>
    /// One byte per stat, indexed by the Stat value. Current and modified are read back as signed,
    /// so they can drop below zero; trained and base are read as unsigned.
    /// </summary>
    private readonly byte[] _trained = new byte[7];
    private readonly byte[] _current = new byte[7];
    private readonly byte[] _base = new byte[7];
    private readonly byte[] _modified = new byte[7];

    /// <summary>
    /// A character's stats as read from a character sheet.
    /// The value in each stat's index is used for both trained, current, base, and modified values.
    /// </summary>
    public CharacterStats(CharacterRules rules, IReadOnlyList<int> values)
    {
        if (values.Count != 7)
            throw new ArgumentException("There are 7 stats.", nameof(values));
        _rules = rules;
        for (int i = 0; i < values.Count; i++)
            _modified[i] = _base[i] = _current[i] = _trained[i] = (byte)values[i];
    }

    /// <param name="trained">The stats' highest ever values set in-game for skill checks/aging.</param>
    /// <param name="current">The stats' current values, can be decreased for skill checks.</param>
    /// <param name="base">The stats' optimal values set in-game for skill checks effects.</param>
    /// <param name="modified">The stats' total values set by any effects.</param>
    public CharacterStats(CharacterRules rules, IReadOnlyList<int> trained, IReadOnlyList<int> current,
        IReadOnlyList<int> @base, IReadOnlyList<int> modified) : this(rules, trained)
    {
        // The chained constructor checks only the trained list's count; the other three lists must
        // also hold at least 7 entries.
        for (int i = 0; i < 7; i++)
        {
            _current[i] = (byte)current[i];
            _base[i] = (byte)@base[i];
            _modified[i] = (byte)modified[i];
        }
    }

    public int Trained(Stat stat) => _trained[(int)stat];
    /// <summary>
    /// Read as signed so damage past zero shows as a negative value, not a large one.
    /// </summary>
    public int Current(Stat stat) => unchecked((sbyte)_current[(int)stat]);
    public int Base(Stat stat) => Cap(_base[(int)stat], _rules[stat].BaseCap);
    public int TrainedCapped(Stat stat) => Cap(_trained[(int)stat], _rules[stat].BaseCap);
    /// <summary>
    /// Clamped to 0..Cap, while Base and TrainedCapped clamp to BaseCap.
    /// </summary>
    public int Modified(Stat stat) => Cap(unchecked((sbyte)_modified[(int)stat]), _rules[stat].Cap);
    public int RawModified(Stat stat) => unchecked((sbyte)_modified[(int)stat]);
    public int RawBase(Stat stat) => _base[(int)stat];
    public bool IsCapped(Stat stat) => _rules[stat].BaseCap <= _trained[(int)stat];
    public bool IsHurt(Stat stat) => unchecked((sbyte)_current[(int)stat]) < _trained[(int)stat];
    public int? TrainingCost(Stat stat) =>
        _rules[stat].TrainingCost is int cost ? CharacterRules.TrainingCost(_trained[(int)stat], cost) : null;

    /// <summary>
    /// Trains in a stat, raising trained, base and current values.
    /// </summary>
    public void Train(Stat stat, int amount)
    {
        uint i = (uint)stat;
        int baseCap = _rules[stat].BaseCap;
        // An overshoot is clipped to the cap, e.g. cap 100, trained 95, amount 10 trains only 5.
        if ((uint)baseCap < _trained[i] + (uint)amount)
            amount = baseCap - _trained[i];
        _trained[i] += (byte)amount;
        // Base is raised directly rather than through ChangeBase, since ChangeCurrent below
        // already adds the amount to modified once.
        _base[i] += (byte)amount;
        ChangeCurrent(stat, amount);
    }

    /// <summary>
    /// Changes the current value of the stat by the given amount.
    /// Also changes the modified value.
    /// </summary>
    public void ChangeCurrent(Stat stat, int amount)
    {
        // Wraps rather than throws: current 3 changed by -5 stores 254, which Current reads as -2.
        _current[(int)stat] = (byte)(_current[(int)stat] + amount);
        _modified[(int)stat] = (byte)(_modified[(int)stat] + amount);
    }

    /// <summary>
    /// Changes the base value of the stat by the given amount.
    /// Also changes the modified value.
    /// </summary>
    public void ChangeBase(Stat stat, int amount)
    {
        _base[(int)stat] = (byte)(_base[(int)stat] + amount);
        _modified[(int)stat] = (byte)(_modified[(int)stat] + amount);
    }

    /// <summary>
    /// Changes the modified value of the stat by the given amount.
    /// </summary>
    public void ChangeModified(Stat stat, int amount)
    {
        _modified[(int)stat] = (byte)(_modified[(int)stat] + amount);
    }

    /// <summary>
    /// Negative values count as 0.
    /// </summary>
    private static int Cap(int value, int cap) => value < 0 ? 0 : Math.Min(value, cap);
}
