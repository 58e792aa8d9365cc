using System.Collections.Immutable;
using System.Numerics;

namespace DRADALIA.Plugins.Records;

/// <summary>One material: what it is and how many.</summary>
public sealed record Ingredient(RecordId Item, int Count);
