/*
 * Seven crafting tasks, from Alchemy at zero through RestoreStat.
 */
namespace DRADALIA.Core.Ui;

public enum CraftingTask
{
    Alchemy,
    Armor,
    HealerTasks,
    LayOnHands,
    HealWithHerbs,
    Restore,
    RestoreStat,
}
