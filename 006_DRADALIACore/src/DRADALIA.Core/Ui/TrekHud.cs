using System.Numerics;
using DRADALIA.Core.Flags;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The HUD across a whole trek: the party portraits, the minimap or compass,
/// and the sundial. One instance spans the trek, so a transition between maps
/// keeps the portraits, the minimap's state and the sundial.
/// </summary>
public sealed class TrekHud
{
    private readonly Dictionary<RecordId, MinimapRecord> _minimaps;
    private readonly FrameGate _frame = new(Cadence.TicksPerFrame);
    /// <summary>
    /// Stays null until the first Arrive, so Start cannot tell a place reported as indoors from no
    /// report at all, and treats no report as outdoors.
    /// </summary>
    private bool? _outdoors;

    public TrekHud(GameState game)
    {
        Minimap = new Minimap(game.Minimaps, game.Plugins.ImageSize);
        _minimaps = game.Plugins.All<MinimapRecord>("minimap")
            .ToDictionary(m => m.MapSet);
    }

    public PartyPortraits Portraits { get; } = new();

    /// <summary>The map sets' corner maps and the current square's grid.</summary>
    public Minimap Minimap { get; }

    /// <summary>Whether the sundial shows the sun or the moon.</summary>
    public bool SunAndMoon { get; private set; } = true;

    /// <summary>Shows or hides the portraits and the minimap together.</summary>
    public void Raise(bool up)
    {
        Portraits.Shown = up;
        Minimap.Toggle(up);
    }

    /// <summary>Starts the trek: the sundial follows the last reported place,
    /// outdoors when none was, and the band goes up.</summary>
    public void Start()
    {
        SunAndMoon = _outdoors ?? true;
        Raise(true);
    }

    /// <summary>B: the whole band flips at once, and the sundial stays.</summary>
    public void PressB() => Raise(!Portraits.Shown);

    /// <summary>Records whether the party is outdoors; the sundial switches only
    /// when a reported place differs from the one before.</summary>
    public void Arrive(bool outdoors)
    {
        // The first report only records the place. After that the sundial flips only when the
        // place changes, so a PressB or a map transition between reports leaves it as it was.
        if (_outdoors is { } was && was != outdoors) SunAndMoon = outdoors;
        _outdoors = outdoors;
    }

    /// <summary>Swaps in a map set's corner maps, bare as the set defines
    /// them: nothing for one its records don't name.</summary>
    public void Enter(MapSetRecord set)
        => Minimap.Load(_minimaps.GetValueOrDefault(set.Id));

    /// <summary>On each frame the gate lets through, places the minimap on the
    /// chunk when there is one, then steps the minimap and the portraits.</summary>
    public void Tick(ChunkEntry? chunk, Vector3 at, FlagNetwork? flags)
    {
        // Frames the gate holds back skip both the minimap and the portraits, so both step on the
        // same frames.
        if (!_frame.Tick()) return;
        if (chunk is not null) Minimap.Choose(chunk.Row, chunk.Column, at, flags);
        Minimap.StepFrame();
        Portraits.StepFrame();
    }

    /// <summary>The HUD's sprites against the bottom of the screen: the sundial
    /// at the left, the portraits centred, and at the right the minimap when it
    /// shows, else the compass outdoors.</summary>
    public IEnumerable<HudSprite> Draw(GameState game, bool outdoors, Vector2 look, float brightness,
        int width = 320, int height = 240)
    {
        // An empty slot and an entity with no record both give a null portrait, so each portrait
        // keeps its slot's position.
        var members = game.Party.Slots.Select(m =>
            m is null ? null : game.Plugins.TryGet<EntityRecord>(m.Entity)?.Portrait).ToList();
        // The minimap takes the right corner over the compass. Indoors with the minimap hidden,
        // that corner draws nothing.
        var right = Minimap.Showing ? Minimap.Draw(brightness)
            : outdoors ? Compass.Draw(look, brightness) : [];
        // Sprites are laid out for a 320×240 screen and moved down onto the bottom edge; at a
        // height of 480, dy is 240.
        var dy = height - 240;
        // On a 400-wide screen the portraits move right by 40 to stay centred, and the right group
        // moves right by 80 to stay against the edge.
        return Shift(Sundial.Draw(game.Clock.Time, brightness, SunAndMoon), 0, dy)
            .Concat(Shift(Portraits.Draw(members, brightness), (width - 320) / 2, dy))
            .Concat(Shift(right, width - 320, dy));
    }

    private static IEnumerable<HudSprite> Shift(IEnumerable<HudSprite> sprites, int x, int y)
        => sprites.Select(s =>
        {
            var t = s;
            t.X = s.X + x;
            t.Y = s.Y + y;
            // The clip rectangle moves by the same offset so it still frames its sprite; a null
            // clip stays null.
            t.Clip = s.Clip is { } c ? new ScreenRect(c.Left + x, c.Top + y, c.Right + x, c.Bottom + y) : null;
            return t;
        });
}
