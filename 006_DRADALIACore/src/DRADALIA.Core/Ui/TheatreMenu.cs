using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public sealed record TheatreRow(CinematicRecord Cinematic, bool Seen)
{
    public const string Dashes = "----------------";

    /// <summary>
    /// An unseen cinematic shows only dashes, so its title is never displayed.
    /// </summary>
    public string Label => Seen ? Cinematic.Title : Dashes;
}

/// <summary>
/// The theatre menu: the cinematic records with titles, in id order, seen ones
/// selectable, unseen ones dashed.
/// </summary>
public sealed class TheatreMenu
{
    public static readonly Rgba RowColor = new(0x67, 0x46, 0x3C, 255);

    public static readonly Rgba PulseFrom = new(0x67, 0x40, 0x40, 255);

    public static readonly Rgba PulseTo = new(0xC5, 0xAE, 0xB0, 255);

    public MenuList<TheatreRow> Items { get; }

    public MenuPulse Pulse { get; } = new(1, 15, null, 0);

    /// <summary>The seen cinematic's record, set when Accept is pressed on one (unchanged on a dashed row).</summary>
    public CinematicRecord? Chosen { get; private set; }

    public TheatreMenu(PluginSet plugins, Func<RecordId, bool> isSet)
    {
        var rows = new List<TheatreRow>();
        // The ids are sorted as numbers, not as text, so "10" comes after "9". A titled cinematic
        // whose key is not a decimal integer makes int.Parse throw while the menu is being built.
        rows.AddRange(
            from Cinematic in plugins.All<CinematicRecord>("cinematic")
            where Cinematic.Title is not null
            orderby int.Parse(Cinematic.Id.Key, System.Globalization.CultureInfo.InvariantCulture)
            select new TheatreRow(Cinematic, isSet(Cinematic.DoneFlag)));

        Items = new MenuList<TheatreRow>(rows, int.MaxValue);
    }

    /// <summary>Advance the pulse one frame.</summary>
    public void Step() => Pulse.Step();

    public void MoveCursor(int by) => Items.Move(by);

    public void Point(int row) => Items.Point(row);

    /// <summary>Accept on a seen row: hold its record, or nothing on a dashed row.</summary>
    public void Accept()
    {
        // A dashed row, or no current row at all, leaves Chosen as it was.
        if (Items.Current is { Seen: true } row) { Chosen = row.Cinematic; }
    }
}
