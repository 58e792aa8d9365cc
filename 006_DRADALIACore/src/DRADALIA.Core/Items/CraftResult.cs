/*
 * Five crafting results, with Made as the zero default.
 */
namespace DRADALIA.Core.Items;

public enum CraftResult
{
    Made,
    Failed,
    MissingIngredients,
    StackFull,
    TooLow,
}
