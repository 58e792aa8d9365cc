/*
 * Same shape as SaveItem plus a quantity; battery and charges stay null unless set.
 */
namespace DRADALIA.Plugins.Saves;

public sealed record SaveStack(RecordId Item, int Quantity)
{
    public int? Battery { get; init; }
    public int? Charges { get; init; }
}
