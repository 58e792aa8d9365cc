#nullable enable
using System.Collections.Generic;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// Subject cannot move except to escape containment.
/// </summary>
public sealed record ImmobiliseEffect(
    int Escape = 0,
    IReadOnlyList<RecordId>? Immune = null) : Effect;
