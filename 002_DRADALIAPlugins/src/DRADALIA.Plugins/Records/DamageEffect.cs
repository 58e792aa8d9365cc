#nullable enable
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Inflicts <paramref name="Dice"/> damage of each element in
/// <paramref name="Elements"/> to its subject.
/// </summary>
public sealed record DamageEffect(
    Magnitude Dice,
    IReadOnlyList<Element> Elements) : Effect;
