using System.Collections.Generic;
using System.Linq;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// The end-roll image cards from the CreditsCards (credits_image) table. It reads it as
/// the image-card start lines whose decoded bitmaps live in the sprite banks.
/// </summary>
public sealed record CreditsTable(IReadOnlyList<int> Starts)
{
    /// <summary>The CODE line at which the credits scroll to the end.</summary>
    public const int ScrollEndLine = 29;

    public static CreditsTable Read(RomImage rom)
    {
        var starts = new List<int>();
        var b = rom.Table(CodeTable.CreditsCards);

        starts.AddRange(b.ToArray().Select(b => (int)b));
        return new CreditsTable([.. starts]);
    }

    /// <summary>The index of the card just before the scroll-end line 29.</summary>
    public int Shown => Starts.ToList().IndexOf(ScrollEndLine) - 1;
}
