using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// A potion recipe.
/// </summary>
/// <param name="Potion">The potion made.</param>
/// <param name="Spice">The spice it is made of.</param>
/// <param name="Herb">The herb it is made of.</param>
/// <param name="Gemstone">The gemstone it is made of.</param>
/// <param name="Alchemist">The alchemist's item.</param>
/// <param name="Unk5">Unknown.</param>
/// <param name="Step">How far the potion has been made.</param>
public sealed record PotionRecipe(int Potion, int Spice, int Herb, int Gemstone, int Alchemist, int Unk5, int Step)
{
    /// <summary>The size of a recipe - seven bytes.</summary>
    public const int Size = 7;
}
