namespace DRADALIA.Rom.Maps;

/// <summary>
/// A flag gate: a flag with an optional inverting sense. Flags 0 and 1 are constants.
/// </summary>
public readonly record struct RomFlagGate(ushort Flag, bool Inverted)
{
    /// <summary>The constant's value: flag 0 is never, flag 1 always, and an inverted sense flips it.</summary>
    public bool? Constant => Flag switch
    {
        0 => Inverted,
        1 => !Inverted,
        _ => null
    };

    /// <summary>
    /// Gate (0, false) prints "never", (1, true) prints "never", and (42, true) prints "not 42".
    /// </summary>
    public override string ToString() =>
        Constant is { } value ? value ? "always" : "never" : (Inverted ? "not " : "") + Flag;
}
