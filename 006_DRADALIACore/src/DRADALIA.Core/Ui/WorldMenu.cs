using System.Numerics;
using DRADALIA.Core.Trek;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>Owns the world map overlay logic: text resources, calendar-driven date, marker pulse/fade.</summary>
public sealed class WorldMenu
{
    public const int SeasonNames = 147, NoEntries = 496, HalfSeason = 28;
    public const int PieceFade = 5, PieceFadeTop = 250;
    public const int MarkerSteps = 10;

    private readonly GameState _game;
    private readonly MenuText _text;
    private readonly TextLayout _font;
    private readonly float _campFactor;
    private readonly string _cannotCamp;
    private readonly MenuPulse _marker = new(ticksPerStep: 1, frames: 10, top: 10);

    /// <summary>The cursor highlight's pulse.</summary>
    public MenuPulse Pulse { get; } = new(ticksPerStep: 1, frames: 20, top: 20);

    public MenuOverlay Overlay { get; } = new();

    public static readonly Rgba TextColor = PartyMenu.TextColor;
    public static readonly Rgba MarkerColor = new(165, 158, 255, 255);
    private static readonly HashSet<int> OneLeft = [4, 8, 9, 11, 12, 13, 14, 15, 16, 17, 18, 21, 23, 26, 28, 29];

    /// <summary>
    /// <paramref name="place"/> is the chunk the party stands in. Both the camping factor and the
    /// map marker read it.
    /// </summary>
    public WorldMenu(PluginSet plugins, GameState game, TextLayout font, ChunkRef? place, bool outdoors)
    {
        _game = game;
        _text = MenuText.From(plugins);
        _font = font;
        Map = plugins.Singleton<WorldMapRecord>();
        var camping = plugins.Singleton<CampingRecord>();
        _cannotCamp = camping.CannotCamp;
        _campFactor = place is { } here && TerrainOf(plugins, here) is { } terrain ? terrain.Camp : 0f;

        // The first half of the season takes the first name, the second half the next.
        var date = game.Clock.Date;
        var day = date.Week * 7 + date.DayOfWeek;
        SeasonName = _text[SeasonNames + date.Season * 2 + (day < HalfSeason ? 0 : 1)];

        // Today's cell on the seven-wide calendar grid, 14 pixels apart; the listed cells sit one
        // pixel further right than the rest.
        var cell = day % HalfSeason + 3;
        int col = cell % 7, row = cell / 7;
        Today = (160 + 14 * col - (OneLeft.Contains(row * 7 + col) ? 1 : 2), 65 + 14 * row);
        Pieces = [.. Map.Pieces.Where(p => game.Flags.IsSet(p.Flag))];

        // Outdoors only, and only when the chunk at the party's feet is this world's map.
        Marker = outdoors && place is { } stand && stand.MapSet == Map.MapSet
            ? ((int)Map.Origin.X + (int)((stand.Row - 1) * Map.Step.X), (int)Map.Origin.Y + (int)((stand.Column - Map.FirstColumn) * Map.Step.Y))
            : null;
    }

    public WorldMapRecord Map { get; }
    public string SeasonName { get; }
    public (int X, int Y) Today { get; }

    /// <summary>Every piece whose flag is set.</summary>
    public IReadOnlyList<MapPiece> Pieces { get; }

    /// <summary>The grade: risen while the map is open, falling back to nothing once it closes.</summary>
    public int PieceAlpha { get; private set; }
    public (int X, int Y)? Marker { get; }

    public Rgba MarkerNow => _marker.Now(new Rgba(0, 0, 0, 255), MarkerColor);

    public WorldChoice Cursor { get; private set; } = WorldChoice.Camp;
    public MenuMessage? Message => Overlay.Message;
    public JournalMenu? Journal { get; private set; }

    public void MoveCursor(int by)
    {
        if (Message is not null || Journal is not null) return;
        var choice = by < 0 ? WorldChoice.Camp : WorldChoice.Journal;
        if (choice != Cursor) Pulse.Reset();
        Cursor = choice;
    }

    /// <returns>The exit to leave the overlay with, if Camp is chosen.</returns>
    public PauseExit? Accept()
    {
        if (Overlay.CloseMessage()) return null;
        if (Journal is not null) { Journal.Close(); return null; }
        if (Cursor == WorldChoice.Camp)
        {
            if (_campFactor > 0) return PauseExit.Camp;
            Overlay.Say(_cannotCamp);
            return null;
        }
        Journal = OpenJournal();
        return null;
    }

    /// <returns>True if the overlay consumed the input instead of closing the menu.</returns>
    public bool Back()
    {
        if (Overlay.CloseMessage()) return true;
        if (Journal is not null) { Journal.Close(); return true; }
        return false;
    }

    private JournalMenu OpenJournal()
    {
        var flags = _game.Flags;
        var newest = flags.NewestJournalEntry;                 // "New" shows on the first open only
        flags.NewestJournalEntry = null;

        // An entry whose record is missing is skipped.
        var entries = _game.Plugins.All<JournalRecord>("journal").ToDictionary(j => j.Id);
        var added = flags.JournalOrder.Where(entries.ContainsKey).ToList();
        var read = flags.JournalEntries.Where(id => entries.ContainsKey(id) && !added.Contains(id));
        var shown = added.Concat(read).Select(id => entries[id]).Where(e => flags.IsSet(e.Flag));

        return new(_font, [.. shown.Select(e => (e.Text, e.Id == newest))], _text[NoEntries]);
    }

    /// <summary>One overlay frame.</summary>
    public void Step(bool showing, bool sliding, bool upHeld = false, bool downHeld = false)
    {
        Pulse.Step();
        Overlay.Step();
        if (Journal is { } journal)
        {
            journal.Step(upHeld, downHeld);
            if (journal.Closed) Journal = null;
        }
        // Frozen while the panel is in motion.
        if (sliding) return;
        if (!showing) PieceAlpha = Math.Max(PieceAlpha - PieceFade, 0);
        else { PieceAlpha = PieceAlpha < PieceFadeTop ? PieceAlpha + PieceFade : 255; _marker.Step(); }
    }

    private static TerrainRecord? TerrainOf(PluginSet plugins, ChunkRef at)
        => plugins.TryGet<MapSetRecord>(at.MapSet)?.Chunk(at.Row, at.Column) is { } chunk
            ? TerrainRecord.Find(plugins, chunk.Terrain) : null;
}
