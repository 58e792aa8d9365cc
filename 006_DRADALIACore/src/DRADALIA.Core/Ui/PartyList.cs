/*
 * Four party lists, with Inventory at zero.
 */
namespace DRADALIA.Core.Ui;

public enum PartyList
{
    Inventory,
    Spells,
    Skills,
    Stats,
}
