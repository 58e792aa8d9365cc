using System.Runtime.CompilerServices;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The magic menu. Two of them, one shape, spells or items. Width 120. The very same rows
/// and the very same scrolling.
/// </summary>
public sealed class CombatMenu
{
    /// <summary>Kanai rilog 120, the width of it.</summary>
    public const int Width = 120;
    /// <summary>Kanai gaht 160, the middle of it everywhere.</summary>
    public const int CentreX = 160;
    /// <summary>Kanai doft 95, the listed part and not a pixel more.</summary>
    public const int MostHeight = 95;
    /// <summary>Kanai gaht 120, the middle of the rows.</summary>
    public const int CentreY = 120;
    /// <summary>Kanai rilog 99, where the list begins.</summary>
    public const int ListLeft = 99;
    /// <summary>Kanai rilog 100, the panel beginning a pixel in.</summary>
    public const int PanelLeft = 100;
    /// <summary>Kanai rilog 220.</summary>
    public const int PanelRight = 220;
    /// <summary>Kanai freistai 3, of every row under another.</summary>
    public const int Gap = 3;
    /// <summary>Kanai doft 10, the spell icon is almost nothing.</summary>
    public const int SpellIconWidth = 10;
    /// <summary>Kanai rilog 16, the item one.</summary>
    public const int ItemIconWidth = 16;
    /// <summary>Hai pulsai 20, step after step.</summary>
    public const int PulseSteps = 20;
    /// <summary>Kanai doft 10, and there is no going faster.</summary>
    public const int ScrollSpeed = 10;
    /// <summary>Kanai rilog 150.</summary>
    public const int MessageWidth = 150;
    /// <summary>Hai poloi 20, the arrows in twenty steps too.</summary>
    public const int ArrowFade = 20;
    // Where the path is trying to be, the cursor's own row once it is known.
    private int _scrollGoal;
    // The settling leaps to it without going through moving.
    private bool _jump;
    // How much could show at once, and the rows added up back then. After the render, which
    // is the Layout the host drew by.
    private int _shown;
    private int _lastFoot;
    private int _pulseWay = 1;

    /// <summary>
    /// Which icon the spell painting gets.
    /// </summary>
    public static RecordId? SchoolIcon(MagicSchool school)
    {
        return school switch
        {
            MagicSchool.Chaos => HudSprite.Id(425),
            MagicSchool.Elemental => HudSprite.Id(421),
            MagicSchool.Naming => HudSprite.Id(422),
            MagicSchool.Necromancy => HudSprite.Id(423),
            MagicSchool.Star => HudSprite.Id(424),
            _ => null,
        };
    }

    public static readonly Rgba SkillColor = new(0, 128, 225, 225);
    public static readonly Rgba SpellColor = new(225, 80, 80, 225);
    public static readonly Rgba PotionColor = new(0, 200, 0, 225);
    public static readonly Rgba ItemSpellColor = new(200, 200, 0, 225);
    /// <summary>Where the pulse starts from.</summary>
    public static readonly Rgba PulseFrom = new(100, 100, 100, 100);
    /// <summary>The Healer's icon, 389.</summary>
    public static readonly RecordId HealerIcon = HudSprite.Id(389);
    /// <summary>The perform icon, 396.</summary>
    public static readonly RecordId PerformIcon = HudSprite.Id(396);
    /// <summary>The generic potion icon, 13797.</summary>
    public static readonly RecordId PotionIcon = HudSprite.Id(13797);
    /// <summary>Hai Up Arrow 0x38D0.</summary>
    public static readonly RecordId UpArrow = HudSprite.Id(0x38D0);
    /// <summary>Hai Down Arrow 0x38CF.</summary>
    public static readonly RecordId DownArrow = HudSprite.Id(0x38CF);

    /// <param name="items">False for spells, true for items. Not changed after it begins.</param>
    /// <param name="rows">The listed ones.</param>
    /// <param name="empty">What to show when there are no rows.</param>
    /// <param name="cursor">
    /// Where to begin, negative to begin at the top.
    /// </param>
    public CombatMenu(bool items, IReadOnlyList<CombatMenuRow> rows, string empty, int cursor = -1)
    {
        Items = items;
        Rows = rows;
        Empty = rows.Count == 0 ? empty ?? "" : null;
        // A cursor past the end lands on the last row. A negative cursor, or no rows, leaves row
        // 0.
        if (cursor is >= 0 && rows.Count > 0)
        {
            Cursor = Math.Min(cursor, rows.Count - 1);
        }
        // This makes the first Layout snap the scroll to the goal.
        _jump = true;
    }

    /// <summary>Whether this lists items rather than spells.</summary>
    public bool Items { get; }
    public IReadOnlyList<CombatMenuRow> Rows { get; }
    /// <summary>The text when there are no rows.</summary>
    public string? Empty { get; }
    /// <summary>The chosen row.</summary>
    public int Cursor { get; private set; }
    /// <summary>The chosen row itself, null when there are none.</summary>
    public CombatMenuRow? Current => Rows.Count == 0 ? null : Rows[Cursor];
    /// <summary>The phase of the cursor's pulse.</summary>
    public int Pulse { get; private set; }
    /// <summary>How far the list is scrolled.</summary>
    public int Scroll { get; private set; }
    /// <summary>Hai Up Arrow 0x38D0 fade.</summary>
    public int UpArrowAlpha { get; private set; }
    /// <summary>Hai Down Arrow 0x38CF fade.</summary>
    public int DownArrowAlpha { get; private set; }
    /// <summary>
    /// The icon the rows put in front of themselves, ten wide off magic and sixteen of items.
    /// </summary>
    public int IconWidth => Items ? ItemIconWidth : SpellIconWidth;

    /// <summary>Move the cursor one row by the sign, and around the end both ways.</summary>
    public void Move(int by)
    {
        if (Rows.Count == 0 || by == 0)
        {
            return;
        }
        // The second remainder is needed because C# % keeps the sign of the left side. At the top,
        // with five rows, (0 - 1) % 5 is -1, and adding 5 then taking % 5 gives row 4. Only the
        // sign of by counts, so Move(3) still moves one row.
        Cursor = ((Cursor + Math.Sign(by)) % Rows.Count + Rows.Count) % Rows.Count;
    }

    /// <summary>Steps the pulse, the arrows' fades and the scroll.</summary>
    public void Tick()
    {
        Pulse += _pulseWay;
        // The pulse bounces between 0 and 19, turning at each end, so Blend never passes
        // PulseFrom.
        if (Pulse >= PulseSteps - 1 || Pulse <= 0)
        {
            _pulseWay = -_pulseWay;
        }
        UpArrowAlpha = Scroll > 0
            ? WidgetFade.In(UpArrowAlpha, ArrowFade) : WidgetFade.Out(UpArrowAlpha, ArrowFade);
        // This uses the _shown and _lastFoot that the last Layout left. Before any Layout both are
        // 0, so the down arrow fades out.
        DownArrowAlpha = _lastFoot - Scroll > _shown
            ? WidgetFade.In(DownArrowAlpha, ArrowFade) : WidgetFade.Out(DownArrowAlpha, ArrowFade);
        if (Scroll < _scrollGoal)
        {
            Scroll = Math.Min(_scrollGoal, Scroll + ScrollSpeed);
        }
        else if (Scroll > _scrollGoal)
        {
            Scroll = Math.Max(_scrollGoal, Scroll - ScrollSpeed);
        }
    }

    /// <summary>
    /// Where everything is for this frame, the heights being off the text size.
    /// </summary>
    public CombatMenuLayout Layout(IReadOnlyList<int> heights)
    {
        var tops = new int[Rows.Count];
        var foot = 0;
        for (var i = 0; i < Rows.Count; i++)
        {
            tops[i] = foot;
            // A missing height counts as 0 but still gets its gap. Heights 20 and 20 give tops 0
            // and 23, and a foot of 46.
            foot += (i < heights.Count ? heights[i] : 0) + Gap;
        }

        var shown = Math.Min(foot, MostHeight);
        // The list is centred on CentreY. With shown at 46, top is 97.
        var top = CentreY - shown / 2;
        // Where the cursor has to be, the path being moved to it and not there.
        if (Rows.Count > 0)
        {
            var begins = tops[Cursor];
            // Here heights is indexed directly, so it has to hold an entry for the cursor row. The
            // loop above allows a short list.
            var ends = begins + heights[Cursor];
            // The goal moves only as far as needed to bring the cursor row into view. If shown is
            // 95 and the row ends at 120 while the goal is 0, the goal becomes 25.
            if (begins < _scrollGoal)
            {
                _scrollGoal = begins;
            }
            else if (ends > _scrollGoal + shown)
            {
                _scrollGoal = ends - shown;
            }
        }
        // The jump comes after the goal is set, so the first frame already shows the cursor row
        // rather than sliding down to it from 0.
        if (_jump)
        {
            Scroll = _scrollGoal;
            _jump = false;
        }
        _shown = shown;
        // This is the bottom of the last row without its trailing gap, unlike foot.
        _lastFoot = Rows.Count > 0 ? tops[^1] + heights[^1] : 0;

        return new CombatMenuLayout(
            new ScreenRect(ListLeft, top, PanelRight - 1, top + shown),
            tops,
            Scroll,
            UpArrow: UpArrowAlpha,
            DownArrow: DownArrowAlpha,
            new ScreenRect(PanelLeft, top, PanelRight + 1, top + shown),
            new ScreenRect(ListLeft, top, PanelRight + 2, top + shown + 1));
    }

    /// <summary>
    /// The height of a row, the taller of the icon and the text.
    /// </summary>
    public int RowHeight(int iconHeight, int textHeight) =>
        Math.Max(iconHeight, IconWidth / 2 - textHeight / 2 + textHeight);

    /// <summary>The top of the text, set off the middle of the icon.</summary>
    public int TextTop(int textHeight) => IconWidth / 2 - textHeight / 2;

    /// <summary>The cursor row's colour: its own, pulsing down toward <see cref="PulseFrom"/> and back.</summary>
    public Rgba CursorColor(Rgba color) => new(Blend(color.R, PulseFrom.R), Blend(color.G, PulseFrom.G),
        Blend(color.B, PulseFrom.B), Blend(color.A, PulseFrom.A));

    /// <summary>
    /// Multiplying before dividing keeps the integer steps even. Pulse 0 gives the row's own colour
    /// and Pulse 19 gives PulseFrom. At Pulse 10, red 225 toward 100 is 225 - 1250 / 19, which is
    /// 160.
    /// </summary>
    private byte Blend(byte from, byte to) => (byte)(from + (to - from) * Pulse / (PulseSteps - 1));
}

/// <summary>Where the menu's parts are for one frame.</summary>
public sealed record CombatMenuLayout(
    ScreenRect List,
    IReadOnlyList<int> RowTops,
    int Scroll,
    int UpArrow,
    int DownArrow,
    ScreenRect Panel,
    ScreenRect Clip);
