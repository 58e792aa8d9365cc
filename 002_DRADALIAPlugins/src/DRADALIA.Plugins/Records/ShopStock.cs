using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DRADALIA.Plugins.Records;

/// <summary>
/// A stock item entry for a shop.
/// </summary>
public sealed record ShopStock(RecordId Item, float PriceMultiplier = 1.0F);
