namespace DRADALIA.Core.Flags;

public sealed partial class FlagNetwork
{
    /// <summary>Whether the flag is worked out from a formula over others rather than stored.</summary>
    public bool IsDerived(int handle) => _formulas[handle] is not null;
}
