using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A shop record as defined by a plugin message in HBSCR.
/// </summary>
public sealed record ShopRecord(
    RecordId Id,
    RecordId Shopkeeper,
    [property: KeyedList("Item")] System.Collections.Generic.IReadOnlyList<ShopStock> Stock);
