namespace DRADALIA.Core.Controls;

/// <summary>The outcome of taking a binding from somewhere and putting it somewhere else —
/// <see cref="Bindings.TryMove"/> and <see cref="Bindings.TryAdd"/> both answer with one of these.
///
/// <para>    The windows report both the same way — any swaps, then success or the reason.</para>
/// </summary>
public readonly record struct BindResult(IReadOnlyList<string> TakenFrom, string? Refusal = null)
{
    public bool Done => Refusal is null;
    public static BindResult Refused(string why) => new([], why);
}

/// <summary>Two controls claiming one input.</summary>
public readonly record struct BindingConflict(string First, string Second, string Input, Situation Situation);
