using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// An armor recipe.
/// </summary>
/// <param name="Hide">The hide the armor is made from.</param>
/// <param name="Armor">The armor made.</param>
/// <param name="Step">How far it has been made.</param>
/// <param name="Mechanic">Unknown.</param>
public sealed record ArmorRecipe(int Hide, int Armor, int Step, int Mechanic)
{
    /// <summary>The size of a recipe - six bytes.</summary>
    public const int Size = 6;
}
