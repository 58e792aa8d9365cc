/*
 * Immutable record of a saved item's RecordId, with optional battery and charges left null unless
 * set.
 */
namespace DRADALIA.Plugins.Saves;

public sealed record SaveItem(RecordId Item)
{
    public int? Battery { get; init; }
    public int? Charges { get; init; }
}
