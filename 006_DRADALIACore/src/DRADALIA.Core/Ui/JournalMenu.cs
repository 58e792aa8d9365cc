using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The journal: the log of what happened, entry by entry. The entries
/// are wrapped once, when the menu opens, and laid end to end at
/// different heights; the viewport slides as the highlight moves down
/// through them.
/// </summary>
public sealed class JournalMenu
{
    public const int Left = 64;
    public const int Right = 245;
    public const int Top = 30;
    public const int Bottom = 220;
    public const int View = Bottom - Top;
    public const int Gap = 4;
    public const int ScrollSpeed = 5;

    /// <summary>How fast the up and down arrows fade in and out.</summary>
    public const int ArrowFade = 30;

    public static readonly Rgba TextColor = new(98, 70, 60, 255);
    public static readonly Rgba NewestColor = new(130, 80, 140, 255);

    /// <summary>Where the list is heading. <see cref="Scroll"/> eases
    /// towards this, five pixels a frame.</summary>
    private int _target;

    public JournalMenu(TextLayout font, IReadOnlyList<(string Text, bool Newest)> entries, string noEntries)
    {
        var items = new List<JournalItem>();
        var y = 0;
        Add("  ", false);
        foreach (var (text, newest) in entries)
        {
            Add(text, newest);
        }
        if (items.Count == 1)
        {
            Add(noEntries, false);
        }
        Add("  ", false);

        Items = items;
        ListHeight = y;

        // The newest entry opens highlighted; if it reaches below the
        // viewport, the list opens scrolled to its end.
        var newestIndex = items.FindIndex(i => i.Newest);
        Highlight = newestIndex >= 0 ? newestIndex : items.Count - 1;
        if (items[Highlight].Bottom > View)
        {
            Scroll = _target = View - ListHeight;
        }

        void Add(string text, bool newest = false)
        {
            if (items.Count > 0)
            {
                y += Gap;
            }
            var height = font.Height(text, Left, Right);
            items.Add(new JournalItem(text, y, height, newest));
            y += height;
        }
    }

    /// <summary>Every entry, padded at both ends so the first and last
    /// are never at the window's edge.</summary>
    public IReadOnlyList<JournalItem> Items { get; }

    public int ListHeight { get; }
    public int Highlight { get; private set; }

    /// <summary>How far the entries are shifted; zero or negative. The
    /// list only leaves zero when it does not fit.</summary>
    public int Scroll { get; private set; }

    /// <summary>The whole journal's opacity; zero is shut.</summary>
    public int Alpha { get; private set; }

    public bool Closing { get; private set; }
    public bool Closed => Closing && Alpha == 0;

    /// <summary>The up arrow's opacity, faded in while entries lie above
    /// the viewport.</summary>
    public int UpArrow { get; private set; }

    public int DownArrow { get; private set; }

    /// <summary>Where an entry sits on screen right now.</summary>
    public int ScreenTop(JournalItem item) => Top + item.Top + Scroll;

    private bool Moving => Scroll != _target;

    /// <summary>
    /// Moves the highlight to the next entry below that is not fully in
    /// view, and scrolls enough for it to be. Does nothing if there is none.
    /// </summary>
    public void Down()
    {
        if (Moving || Closing)
        {
            return;
        }
        for (var next = Highlight + 1; next < Items.Count; next++)
        {
            var item = Items[next];
            var bottom = ScreenTop(item) + item.Height;
            if (bottom <= Bottom)
            {
                // Already fits, however little of the viewport it uses.
                continue;
            }
            Highlight = next;
            _target = Math.Max(_target - (bottom - Bottom), View - ListHeight);
            return;
        }
    }

    /// <summary>
    /// Moves the highlight to the next entry above that is not fully in
    /// view, and scrolls enough for it to be. Does nothing if there is none.
    /// </summary>
    public void Up()
    {
        if (Moving || Closing)
        {
            return;
        }
        for (var next = Highlight - 1; next >= 0; next--)
        {
            var top = ScreenTop(Items[next]);
            if (top >= Top)
            {
                continue;
            }
            Highlight = next;
            _target = Math.Min(_target + (Top - top), 0);
            return;
        }
    }

    public void Close() => Closing = true;

    public void Step(bool upHeld = false, bool downHeld = false)
    {
        Alpha = Closing
            ? WidgetFade.Out(Alpha, 60)
            : WidgetFade.In(Alpha, 60);

        if (Moving)
        {
            var step = ScrollSpeed;
            Scroll = Scroll < _target
                ? Math.Min(Scroll + step, _target)
                : Math.Max(Scroll - step, _target);
        }
        else if (upHeld)
        {
            Up();
        }
        else if (downHeld)
        {
            Down();
        }

        UpArrow = Fade(UpArrow, ScreenTop(Items[0]) < Top);
        var last = Items[^1];
        DownArrow = Fade(DownArrow, ScreenTop(last) + last.Height > Bottom);
    }

    internal static int Fade(int alpha, bool on) =>
        on ? WidgetFade.In(alpha, ArrowFade) : WidgetFade.Out(alpha, ArrowFade);
}
