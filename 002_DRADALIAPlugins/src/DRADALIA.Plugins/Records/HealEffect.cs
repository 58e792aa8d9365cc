#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// One-shot health transfer with an amount between <paramref name="Low"/>
/// and <paramref name="High"/>.
/// </summary>
public sealed record HealEffect(
    int Low,
    int High) : Effect;
