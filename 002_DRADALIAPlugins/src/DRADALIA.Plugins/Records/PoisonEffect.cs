#nullable enable

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Inflicts <paramref name="Amount"/> poison damage to its subject.
/// </summary>
public sealed record PoisonEffect(
    Magnitude Amount) : Effect;
