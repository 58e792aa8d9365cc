/*
 * Six trade results, with Done as the zero default.
 */
namespace DRADALIA.Core.Items;

public enum TradeResult
{
    Done,
    CantAfford,
    StackFull,
    InventoryFull,
    Refused,
    NoneLeft,
}
