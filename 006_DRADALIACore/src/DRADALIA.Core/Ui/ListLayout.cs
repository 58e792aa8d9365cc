namespace DRADALIA.Core.Ui;

/// <summary>
/// Where a menu's list goes, in screen pixels, and where its scroll
/// arrows sit.
/// </summary>
/// <remarks>
/// One row is one grid square; row <c>r</c> runs from
/// <c>Bounds.Top + r * RowHeight</c> to that plus <c>RowHeight</c>.
/// </remarks>
public readonly record struct ListLayout(ScreenRect Bounds, int RowHeight)
{
    /// <summary>The up/down arrows sit this far in from the list's ends.</summary>
    public const int ArrowInset = 15;

    /// <summary>Above the viewport, either way.</summary>
    public const int ArrowRise = 13;

    /// <summary>How many rows fit.</summary>
    public int Visible => (Bounds.Bottom - Bounds.Top) / RowHeight;

    public (int X, int Y) UpArrow => (Bounds.Left + ArrowInset, Bounds.Top - ArrowRise);
    public (int X, int Y) DownArrow => (Bounds.Right - ArrowInset, Bounds.Top - ArrowRise);

    /// <summary>The same layout moved <paramref name="by"/> pixels
    /// sideways.</summary>
    public ListLayout Shifted(int by) => this with
    {
        Bounds = new ScreenRect(
            Bounds.Left + by,
            Bounds.Top,
            Bounds.Right + by,
            Bounds.Bottom),
    };

    public MenuList<TRow> List<TRow>(IReadOnlyList<TRow> rows) => new(rows, Visible);

    /// <summary>
    /// Which list row a screen position is on, or <c>null</c>. The
    /// bounds are inclusive on the left and top and exclusive on the
    /// right and bottom, which is how they read as a rectangle.
    /// </summary>
    public int? RowAt<TRow>(MenuList<TRow> list, float x, float y)
    {
        if (x < Bounds.Left || x >= Bounds.Right || y < Bounds.Top || y >= Bounds.Bottom)
        {
            return null;
        }
        var row = list.First + (int)(y - Bounds.Top) / RowHeight;
        return row < list.Rows.Count ? row : null;
    }
}
