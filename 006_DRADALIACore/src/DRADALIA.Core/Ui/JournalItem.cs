using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// A single entry in a <see cref="JournalMenu"/>, wrapped once and laid
/// out. <paramref name="Top"/> is where it sits in the scrolled list;
/// <see cref="JournalMenu.ScreenTop"/> adds the scroll. Entries stack with
/// a fixed gap between them, so <see cref="Bottom"/> plus the gap is
/// where the next one goes.
/// </summary>
public sealed record JournalItem(string Text, int Top, int Height, bool Newest)
{
    public int Bottom => Top + Height;
}
