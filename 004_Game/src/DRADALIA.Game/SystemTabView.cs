using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using RecordId = DRADALIA.Plugins.RecordId;

namespace DRADALIA.Game;

/// <summary>
/// The pause tab drawing the System menu, fed by the model: places the model's ink on the page,
/// and forwards pointing and the wheel back to it.
/// </summary>
public partial class SystemTabView : Control, IPauseTab<SystemMenu>
{
    private static readonly Vector2I ListArrow = new Vector2I(170, 204);
    private static readonly Vector2I SavesTitle = new Vector2I(132, 24);
    private static readonly Vector2I Screenshot = new Vector2I(73, 52);
    private static readonly Vector2I ScreenshotSize = new Vector2I(104, 78);
    private static readonly int[] PortraitColumns = [73, 128, 183, 238];
    private static readonly Vector2I SlotArrow = new Vector2I(183, 101);
    private static readonly Vector2I SlotName = new Vector2I(183, 111);
    private static readonly Vector2I SlotHours = new Vector2I(183, 122);
    private static readonly Vector2I SaveActions = new Vector2I(237, 180);
    private static readonly Rect2I SlotPanel = new Rect2I(67, 24, 219, 192);

    private static readonly Vector2I Grid = new Vector2I(60, 110);
    /// <summary>
    /// Black ink on the highlighted key under the cursor.
    /// </summary>
    private static readonly Rgba KeyUnderCursor = new Rgba(0, 0, 0, 255);

    // The options rows: each label at the left, its value at the right, the values of
    // every row on one column.
    private const int ControlsTop = 70;
    private const int ControlsListTop = 88;          // the top of the rows below the first one
    private const int ControlsLines = 9;             // the lines that fit in the panel
    private const int ControlsPitch = 12;            // a line and its gap
    private const int ControlsValue = 188;
    private const int ControlsRight = 304;           // the frame's right edge
    private const int ControlsFoot = 202;            // the line of the confirm-clear reminder
    private const int FrameWidth = 320;              // the game's screen, where the menu is laid out
    private const int FrameHeight = 240;
    private const int ListPitch = 16;
    private const int ListCentre = 160;              // the titles are centre-anchored
    private const int TheatreTitleTop = 50;
    private const int TheatreTop = 90;
    private const int OptionsTitleTop = 40;
    private const int OptionsLeft = 84;
    private const int OptionsTop = 74;
    private const int ChoiceLabel = 72;
    private const int ChoiceValue = 204;
    private const int PortraitTop = 133;
    private const int PortraitSize = 40;
    private const int NameTitleTop = 50;
    private const int NameTop = 85;
    private const int KeySize = 15;
    private static readonly ScreenRect NameBox = new ScreenRect(52, 43, 268, 179);

    private const int TitleListTop = 75;
    private const int TitleRowsTop = 115;
    private const int TitleRowPitch = 19;
    private const int TitleListRows = 3;                // the rows it was sized for
    private const int ChoiceLines = 8;

    private Vector2I _origin;
    private Vector2I _pageOrigin;
    private readonly Dictionary<string, Texture2D?> _screenshots = new();
    private readonly UiPainter _ui;

    SystemMenu IPauseTab<SystemMenu>.Model
    {
        set => Menu = value;
    }

    public SystemTabView(PluginSet plugins, SystemMenu menu)
    {
        _ui = new UiPainter(plugins);
        Menu = menu;
        Name = "System tab";
        MouseFilter = MouseFilterEnum.Pass;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    /// <summary>The menu to draw, from the first frame.</summary>
    public SystemMenu Menu { get; set; }
    private SystemStyle Style => Menu.Style;

    /// <summary>The bright veil over the page, from 0 to 1.</summary>
    public float Veil { get; set; }

    void IPauseTab.Activate(bool showing)
    {
        ProcessMode = showing ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        // A hidden view takes no clicks at all.
        MouseFilter = showing ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
    }

    /// <summary>The Controls page's places: each row's top and bottom (rows scrolled out far
    /// above), the headings shown, and whether more lies above or below.</summary>
    private (List<(int, int)> Rows, List<(string Text, int Top)> Headings, bool Above, bool Below) ControlPlaces(OptionsMenu options)
    {
        // Row 0 is pinned at ControlsTop and never scrolls, so placing starts at row 1.
        IReadOnlyList<OptionRow> all = options.Rows.Rows;
        // The placing order, headings and spaces included exactly as the pen draws them: the
        // scroll moves in these lines, not in the list's rows.
        List<(int Row, string? Heading)> at = [];
        for (int i = 1; i < all.Count; i++)
        {
            // Headings and gaps each take a scroll line, marked with row -1.
            if (all[i].Heading != null) at.Add((-1, all[i].Heading));
            if (all[i].GapBefore) at.Add((-1, null));
            at.Add((i, null));
        }
        // If the cursor is on row 0, it is not in the list: place is -1 and the window starts at
        // the top.
        int place = at.FindIndex(l => l.Row == options.Rows.Cursor);
        int first = place < 0 ? 0 : Math.Clamp(place - 4, 0, Math.Max(0, at.Count - ControlsLines));
        // Rows not placed stay at -1000. The drawing skips them because their top is negative, and
        // the pointing cannot hit them because top equals bottom.
        List<(int, int)> rows = Enumerable.Repeat((-1000, -1000), all.Count).ToList();
        rows[0] = (ControlsTop, ControlsTop + _ui.Main.LineHeight);
        List<(string, int)> headings = [];
        for (int k = first; k < Math.Min(at.Count, first + ControlsLines); k++)
        {
            // Lines are 12 apart from 88, so the 9 shown lines start at 88 through 184.
            int top = ControlsListTop + (k - first) * ControlsPitch;
            if (at[k].Row >= 0) rows[at[k].Row] = (top, top + _ui.Main.LineHeight);
            else if (at[k].Heading != null) headings.Add((at[k].Heading!, top));
        }
        return (rows, headings, first > 0, first + ControlsLines < at.Count);
    }

    private void Controls(OptionsMenu options)
    {
        (List<(int Top, int Bottom)> rows, List<(string Text, int Top)> headings, bool above, bool below) = ControlPlaces(options);
        Rgba cursor = options.Pulse.Now(Style.Text, Style.OptionsCursor);
        for (int i = 0; i < rows.Count; i++)
        {   // A row that has scrolled out is not drawn at all.
            int top = rows[i].Top;
            if (top < 0) continue;
            OptionRow row = options.Rows.Rows[i];
            bool prompted = options.Prompt != null && options.Prompt.Control == row.Control;
            Rgba colour = prompted ? Style.Heading : i == options.Rows.Cursor ? cursor : Style.Text;
            _ui.Text(this, _ui.Main, row.Label, ChoiceLabel, top, colour);
            string between = prompted ? options.PromptText : (row.ValueName ?? "");
            // The slim font is used when the value is wider than the 116 px between the value
            // column and the frame's right edge.
            UiFont font = _ui.Main.Width(between) <= ControlsRight - ControlsValue ? _ui.Main : _ui.Slim;
            _ui.Text(this, font, between, ControlsValue, top, colour);
        }
        // Headings centred on the page, the confirm-or-clear reminder at the foot; the
        // arrows turned to the scrolling direction.
        int ribbon = Style.Parchment ? 168 : OptionsCentre(options);
        foreach ((string text, int top) in headings) CentredText(text, ribbon, top, Style.Heading);
        Vector2I arrow = _ui.Size(MenuImages.SliderRight);
        // The arrow is turned a quarter-turn, so its width and height swap in the offsets.
        if (above) TurnedArrow(ControlsRight - arrow.Y, ControlsListTop + arrow.X - 2, -(float)(Math.PI / 2));
        if (below) TurnedArrow(ControlsRight, 196 - arrow.X - 2, (float)(Math.PI / 2));
        string? foot = options.Message ?? (options.Prompt == null && options.Rows.Current?.Kind == OptionKind.Binding
            ? options.ClearHint : null);
        if (foot != null) CentredText(foot, ribbon, ControlsFoot, Style.Text);
    }

    private void TurnedArrow(int x, int y, float angle)
    {
        // This returns to _pageOrigin, so it must only be called while _pageOrigin is the
        // transform the page is drawn with.
        DrawSetTransform(_pageOrigin + new Vector2I(x, y), angle);
        _ui.Image(this, MenuImages.SliderRight, color: Style.Text);
        DrawSetTransform(_pageOrigin);
    }

    public override void _Notification(int what)
    {   // A resize moves the centred frame, so the places change with it: redraw.
        if (what == NotificationResized) QueueRedraw();
    }

    /// <summary>
    /// A redraw every physics tick keeps the pulsing colours moving.
    /// </summary>
    public override void _PhysicsProcess(double delta) => QueueRedraw();

    /// <summary>
    /// For example, a 1280×720 tab puts the frame at (480, 240).
    /// </summary>
    private Vector2I Origin() => new Vector2I(((int)Size.X - FrameWidth) / 2, ((int)Size.Y - FrameHeight) / 2);

    public override void _GuiInput(InputEvent @event)
    {   // A prompt waiting for a key takes no pointing.
        if (Menu.Options?.Prompt != null) return;
        if (Menu.Quitting is { } quit)
        {
            // The quit ribbon is hit-tested in the tab's own coordinates, because its overlay is
            // drawn untransformed.
            if (@event is InputEventMouseMotion ribbonMove
                && _ui.ChoiceAt(new Vector2I((int)Size.X, (int)Size.Y), quit, ribbonMove.Position) is { } choice)
                Menu.PointQuit(choice);
            else if (@event is InputEventMouseButton ribbonButton && ribbonButton.Pressed
                && ribbonButton.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
                Menu.MoveCursor(ribbonButton.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
            else return;
            QueueRedraw();
            AcceptEvent();
            return;
        }
        if (@event is InputEventMouseMotion motion && RowAt(motion.Position - _origin) is { } row)
        {
            Menu.Point(row);
        }
        else if (@event is InputEventMouseButton button && button.Pressed
            && button.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        {   // the wheel moves the menu's cursor
            Menu.MoveCursor(button.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
        }
        else return;
        QueueRedraw();
        AcceptEvent();
    }

    /// <summary>Which row the mouse stands on; the places repeat the drawing's own counting.</summary>
    private int? RowAt(Vector2 at)
    {
        switch (Menu.Page)
        {
            case SystemPage.List:
                int top = RowsTop();
                // The hit band starts 2 px above each row's text. For example, top 115, pitch 19,
                // y 132 → row 1.
                int row = (int)Math.Floor((at.Y - top + 2f) / RowPitch);
                return at.X >= 90 && at.X < 230 && row >= 0 && row < Menu.Items.Rows.Count ? row : null;
            case SystemPage.Options:
                if (Menu.Options is not { } options) break;
                // the page is drawn shifted as a block: undo the shift
                at -= OptionsShift(options);
                List<(int Top, int Bottom)> places = OptionRows(options);
                for (int i = 0; i < places.Count; i++)
                    if (at.Y >= places[i].Top && at.Y < places[i].Bottom && at.X >= 44 && at.X < 276)
                        return i;
                return null;
            case SystemPage.Theatre:
                if (Menu.Theatre is not { } theatre) break;
                int theatreRow = (int)Math.Floor((at.Y - TheatreTop + 2f) / ListPitch);
                return at.X >= 90 && at.X < 230 && theatreRow >= 0 && theatreRow < theatre.Items.Rows.Count ? theatreRow : null;
            case SystemPage.Saves:
                // This break leads to null, so nothing is pointed at.
                if (Menu.Saves is not { Choice: null } saves) break;   // no action is pointed at while a confirm is asked
                // Actions are 11 px apart, matching their drawing in Saves.
                int action = (int)Math.Floor((at.Y - SaveActions.Y) / 11f);
                return at.X >= SaveActions.X && action >= 0 && action < saves.Actions.Rows.Count ? action : null;
        }
        return null;
    }

    public override void _Draw()
    {   // The game's 320x240 screen, centred in the tab.
        Vector2I size = new Vector2I((int)Size.X, (int)Size.Y);
        // Both origins are reset every draw, and Options shifts _pageOrigin only while it draws.
        _origin = _pageOrigin = Origin();
        DrawSetTransform(_origin);
        if (Style.Parchment) _ui.Image(this, MenuImages.SystemTab);
        SystemScreen screen = new SystemScreen(Menu.Page, Menu.Options, Menu.Saves, Menu.Rename, Menu.Theatre);
        // The title style's boxes go under both pages before either page is drawn.
        if (!Style.Parchment)
        {
            Box(screen, Menu.PageAlpha);
            if (Menu.Outgoing is { } departing) Box(departing, Menu.OutgoingAlpha);
        }
        Page(screen, Menu.PageAlpha);
        // The page that just left, during a slide.
        if (Menu.Outgoing is { } left) Page(left, Menu.OutgoingAlpha);
        if (Veil > 0) _ui.Image(this, MenuImages.SystemTab,
            color: new Rgba(255, 255, 255, (byte)(Veil * 255)));   // the bright veil the fade is seen through
        // The overlays are laid out over the whole tab, not the frame.
        DrawSetTransform(Vector2.Zero);
        if (Menu.Saves is { } saves) _ui.Overlay(this, size, saves.Overlay);   // the confirm, over the slots it asks about
        _ui.Overlay(this, size, Menu.Overlay);   // the quit choice, over whatever it overlays
    }

    /// <summary>One screen's page at its alpha — the current or the just-left half of a slide.</summary>
    private void Page(SystemScreen screen, byte alpha)
    {
        // Opacity is restored to 1 afterwards so the veil and the overlays draw at full strength.
        _ui.Opacity = alpha / 255f;
        switch (screen.Page)
        {
            case SystemPage.List: List(); break;
            case SystemPage.Options: Options(screen.Options!); break;
            case SystemPage.Saves: Saves(screen.Saves!); break;
            case SystemPage.Rename: Rename(screen.Rename!); break;
            case SystemPage.Theatre: Theatre(screen.Theatre!); break;
        }
        _ui.Opacity = 1;
    }

    /// <summary>The title screen's list box, grown by the rows beyond those it was sized for.</summary>
    private ScreenRect TitleListBox => new(94, 67, 226, 183 + (Menu.Items.Rows.Count - TitleListRows) * TitleRowPitch);

    /// <summary>
    /// This centres a block made of the title (24), rows 11 high with 5 px gaps, and a final 16.
    /// For example, 4 rows → 24+44+15+16 = 99 → top (240-99)/2 = 70.
    /// </summary>
    private int ListTop() => Menu.Title ? TitleListTop : (FrameHeight - (24 + Menu.Items.Rows.Count * 11 + (Menu.Items.Rows.Count - 1) * 5 + ListPitch)) / 2;
    private int RowsTop() => Menu.Title ? TitleRowsTop : ListTop() + 24 + ListPitch;
    private int RowPitch => Menu.Title ? TitleRowPitch : ListPitch;

    private void List()
    {   // The title and its rows centred, the cursor row pulsing, the arrow below them.
        CentredImage(MenuImages.MenuTitle, ListCentre, ListTop());
        int top = RowsTop();
        Rgba cursor = Menu.Pulse.Now(Style.CursorFrom, Style.CursorTo);
        for (int i = 0; i < Menu.Items.Rows.Count; i++)
        {
            SystemItem item = Menu.Items.Rows[i];
            Rgba colour = i == Menu.Items.Cursor ? cursor : Style.Text;
            CentredText(Menu.Label(item), ListCentre, top + i * RowPitch, colour);
        }
        if (!Menu.Title)
        {
            _ui.Image(this, MenuImages.SliderRight, ListArrow.X, ListArrow.Y, color: Style.Text);
        }
    }

    /// <summary>The page's own box in box-space coordinates: from its leftmost to its rightmost
    /// ink, and from above the title to below its last line.</summary>
    private ScreenRect OptionsBox(OptionsMenu options)
    {
        // bottom edge: the list's last row, or the Controls page's foot
        int bottom = options.Page == OptionsPage.Controls
            ? ControlsFoot + _ui.Main.LineHeight
            : OptionRows(options).Select(r => r.Bottom).DefaultIfEmpty(OptionsTop).Max();
        var (left, right) = options.Page switch
        {
            OptionsPage.Controls => (ChoiceLabel, ControlsRight),
            // the bars' column plus the volume bar
            OptionsPage.Audio => (OptionsLeft, OptionsLeft + _ui.Size(MenuImages.VolumeBar).X),
            // the widest value, or the arrows a scrolling column shows
            _ => (ChoiceLabel, Math.Max(ChoicesScroll(options) ? ControlsRight : 0,
                ChoiceValue + options.Rows.Rows.SelectMany(r => r.Values).Select(_ui.Main.Width).DefaultIfEmpty(0).Max())),
        };
        // The ink bounds are padded by 12 px at the sides, 6 above the title and 8 below the last
        // line.
        return new ScreenRect(left - ControlsPitch, OptionsTitleTop - 6, right + ControlsPitch, bottom + 8);
    }

    /// <summary>The shift carrying the page's box to the frame's centre; the style's own page
    /// stands where it always has.</summary>
    private Vector2I OptionsShift(OptionsMenu options)
    {
        if (Style.Parchment) return Vector2I.Zero;
        ScreenRect box = OptionsBox(options);
        // The shift puts the box's middle on the frame's. For example, left 60 and right 316 → x
        // shift (320-376)/2 = -28.
        return new Vector2I((FrameWidth - box.Left - box.Right) / 2, (FrameHeight - box.Top - box.Bottom) / 2);
    }

    private int OptionsCentre(OptionsMenu options)
    {
        if (Style.Parchment) return ListCentre;
        ScreenRect box = OptionsBox(options);
        return (box.Left + box.Right) / 2;
    }

    private static ScreenRect Shifted(ScreenRect r, Vector2I by) => new(r.Left + by.X, r.Top + by.Y, r.Right + by.X, r.Bottom + by.Y);

    private void Theatre(TheatreMenu theatre)
    {
        CentredImage(MenuImages.TheatreTitle, ListCentre, TheatreTitleTop);
        Rgba pulse = theatre.Pulse.Now(TheatreMenu.PulseFrom, TheatreMenu.PulseTo);
        for (int i = 0; i < theatre.Items.Rows.Count; i++)
        {   // A seen row is centred as if a space followed it.
            TheatreRow row = theatre.Items.Rows[i];
            // This uses the same widths as the pointing area, so a seen row sits half a space to
            // the left.
            int width = _ui.Main.Width(row.Seen ? row.Label + " " : row.Label);
            _ui.Text(this, _ui.Main, row.Label, ListCentre - width / 2, TheatreTop + i * ListPitch,
                i == theatre.Items.Cursor ? pulse : TheatreMenu.RowColor);
        }
    }

    private static bool HasChoices(OptionsMenu options) => options.Page is OptionsPage.Video or OptionsPage.Enhancements;

    /// <summary>
    /// This keeps the cursor 4 rows below the window's top. For example, 12 rows with the cursor at
    /// 10 → clamp(6, 0, 4) = 4.
    /// </summary>
    private static int FirstChoice(OptionsMenu options) =>
        Math.Clamp(options.Rows.Cursor - 4, 0, Math.Max(0, options.Rows.Rows.Count - ChoiceLines));

    private static bool ChoicesScroll(OptionsMenu options) => HasChoices(options) && options.Rows.Rows.Count > ChoiceLines;

    /// <summary>The rows' tops and bottoms, shared by the drawing and the pointing.</summary>
    private List<(int Top, int Bottom)> OptionRows(OptionsMenu options)
    {
        if (options.Page == OptionsPage.Controls) return ControlPlaces(options).Rows;
        List<(int, int)> places = [];
        int top = OptionsTop;
        int first = HasChoices(options) ? FirstChoice(options) : 0;
        for (int i = 0; i < options.Rows.Rows.Count; i++)
        {
            OptionRow row = options.Rows.Rows[i];
            if (HasChoices(options) && (i < first || i >= first + ChoiceLines))
            {   // off the shown window: no ink, no hit target
                places.Add((-1000, -1000));
                continue;
            }
            // A gap adds 8 px above its row.
            if (row.GapBefore) top += 8;
            bool bar = row.Kind == OptionKind.Volume;
            places.Add((top, top + _ui.Main.LineHeight + (bar ? _ui.Size(MenuImages.VolumeBar).Y : 0)));
            // A volume row is 32 high to hold its bar; any other row is 16.
            top += bar ? 32 : ListPitch;
        }
        return places;
    }

    private void Options(OptionsMenu options)
    {   // the whole page a block: every place of its own drawing and its pointing
        // counts from the shifted origin
        _pageOrigin = _origin + OptionsShift(options);
        DrawSetTransform(_pageOrigin);
        OptionsContent(options);
        _pageOrigin = _origin;
        DrawSetTransform(_origin);
    }

    private void OptionsContent(OptionsMenu options)
    {
        int centre = OptionsCentre(options);
        CentredImage(MenuImages.OptionsTitle, centre, OptionsTitleTop);
        if (options.Page == OptionsPage.Controls)
        {
            Controls(options);
            return;
        }
        List<(int Top, int Bottom)> rows = OptionRows(options);
        Rgba cursor = options.Pulse.Now(Style.Text, Style.OptionsCursor);
        Vector2I volume = _ui.Size(MenuImages.VolumeBar);
        for (int i = 0; i < rows.Count; i++)
        {
            OptionRow row = options.Rows.Rows[i];
            int top = rows[i].Top;
            if (top < 0) continue;   // scrolled off the choices' window: no ink at all
            Rgba colour = i == options.Rows.Cursor ? cursor : Style.Text;
            if (HasChoices(options))
            {
                _ui.Text(this, _ui.Main, row.Label, ChoiceLabel, top, colour);
                _ui.Text(this, _ui.Main, row.ValueName ?? "", ChoiceValue, top, colour);
                continue;
            }
            if (row.Kind != OptionKind.Volume)
            {
                CentredText(row.Label, centre, top, colour);
                continue;
            }
            _ui.Text(this, _ui.Main, row.Label, OptionsLeft, top, colour);
            int barTop = top + _ui.Main.LineHeight;
            _ui.Image(this, MenuImages.VolumeBar, OptionsLeft, barTop, color: Style.BarEmpty);
            // The filled part is volume.X·Value/100 wide, in integer steps. For example, value 50
            // on a 100 px bar → 50 px.
            _ui.ImageTo(this, MenuImages.VolumeBar, OptionsLeft, barTop, volume,
                OptionsLeft + volume.X * row.Value / 100, Style.Text);
        }
        if (ChoicesScroll(options))
        {   // arrows where more choices lie above or below
            int first = FirstChoice(options);
            Vector2I arrow = _ui.Size(MenuImages.SliderRight);
            if (first > 0) TurnedArrow(ControlsRight - arrow.Y, OptionsTop + arrow.X - 2, -(float)(Math.PI / 2));
            if (first + ChoiceLines < rows.Count)
                TurnedArrow(ControlsRight, ControlsFoot - arrow.X - 2, (float)(Math.PI / 2));
        }
    }

    private void Saves(SaveMenu saves)
    {
        RecordId title = saves.Saving ? MenuImages.SaveTitle : MenuImages.LoadTitle;
        CentredImage(title, SavesTitleCentre(saves), SavesTitle.Y);
        if (saves.Slide is { } slide) SlidingPages(saves, slide);
        else SlotPage(saves, saves.Slot, 0, null);
        Rgba cursor = saves.Pulse.Now(Style.CursorFrom, Style.CursorTo);
        for (int i = 0; i < saves.Actions.Rows.Count; i++)
        {   // no action wears the cursor while a yes/no is asked
            Rgba colour = i == saves.Actions.Cursor && saves.Choice == null ? cursor : Style.Text;
            _ui.Text(this, _ui.Main, saves.Actions.Rows[i], SaveActions.X, SaveActions.Y + i * 11, colour);
        }
    }

    /// <summary>The save page title's centre: its image's middle, from the left edge it stands at.</summary>
    private int SavesTitleCentre(SaveMenu saves) =>
        SavesTitle.X + _ui.Size(saves.Saving ? MenuImages.SaveTitle : MenuImages.LoadTitle).X / 2;

    /// <summary>The page left and the page come to, side by side through the slot panel: a later save
    /// comes in from the right, where its arrow points.</summary>
    private void SlidingPages(SaveMenu saves, MenuSlide<int> slide)
    {
        // The pages move by the panel's 219 px width, signed by the direction.
        int shift = slide.Direction * SlotPanel.Size.X;
        // The old page goes from 0 to -shift while the new one comes from shift to 0, both clipped
        // to the panel.
        SlotPage(saves, slide.From, MenuTween.Value(0, -shift, slide.Change), SlotPanel);
        SlotPage(saves, saves.Slot, MenuTween.Value(shift, 0, slide.Change), SlotPanel);
    }

    /// <summary>The title style's dark box behind a page, at the page's alpha.</summary>
    private void Box(SystemScreen screen, byte alpha)
    {
        ScreenRect? box = screen.Page switch
        {
            SystemPage.List => TitleListBox,
            SystemPage.Options => Shifted(OptionsBox(screen.Options), OptionsShift(screen.Options)),
            SystemPage.Saves => new ScreenRect(SlotPanel.Position.X, SlotPanel.Position.Y, SlotPanel.End.X, SlotPanel.End.Y),
            SystemPage.Rename => NameBox,
            SystemPage.Theatre => new ScreenRect(94, TheatreTitleTop - 8, 226, TheatreTop + screen.Theatre.Items.Rows.Count * ListPitch + 8),
            _ => null,
        };
        if (box is { } band) _ui.Images.DrawPanel(this, _ui.Images.Around(band), alpha / 255f);
    }

    /// <summary>One save slot's ink at an offset, through a clip when the page slides: the arrow
    /// to its neighbours, its screenshot, the party's portraits, the name and the hours, or an
    /// empty slot's text.</summary>
    private void SlotPage(SaveMenu saves, int index, int dx, Rect2I? clip)
    {
        // Both arrows show when there are neighbours on each side. SliderLeft shows when there is
        // only an earlier slot, and SliderRight when there is only a later one.
        bool up = index > 0, down = index < saves.Slots.Count - 1;
        if (up || down) _ui.Image(this, up ? down ? MenuImages.SliderBoth : MenuImages.SliderLeft : MenuImages.SliderRight,
            SlotArrow.X + dx, SlotArrow.Y, color: Style.Text, clip: clip);
        // An index past the slots gives null and draws as an empty slot.
        SaveSlot? slot = saves.Slots.ElementAtOrDefault(index);
        if (slot != null)
        {
            if (ScreenshotOf(slot) is { } frame) _ui.Texture(this, frame, new Rect2(Screenshot + new Vector2I(dx, 0), ScreenshotSize), clip);
            IReadOnlyList<RecordId> portraits = saves.Portraits(slot);
            // At most four portraits, one per column.
            for (int i = 0; i < Math.Min(portraits.Count, PortraitColumns.Length); i++)
                _ui.Image(this, portraits[i], PortraitColumns[i] + dx, PortraitTop, new Vector2I(PortraitSize, PortraitSize), clip: clip);
            string name = saves.Name(slot);
            // The slim font is used for names wider than 129 px (312 - 183).
            _ui.Text(this, _ui.Main.Width(name) <= 312 - SlotName.X ? _ui.Main : _ui.Slim,
                name, SlotName.X + dx, SlotName.Y, Style.Text, clip);
            _ui.Text(this, _ui.Main, saves.Hours(slot), SlotHours.X + dx, SlotHours.Y, Style.Text, clip);
        }
        else if (saves.Saving)
        {
            _ui.Text(this, _ui.Main, saves.BlankOf(index) ?? "", SlotName.X + dx, SlotName.Y,
                new ScreenRect(SlotName.X + dx, 0, 308 + dx, FrameHeight), Style.Blank, clip);
        }
        else
        {   // an empty slot's text, centred under the title
            string label = saves.BlankOf(index) ?? "";
            _ui.Text(this, _ui.Main, label, SavesTitleCentre(saves) - _ui.Main.Width(label) / 2 + dx, SlotName.Y,
                Style.Blank, clip);
        }
    }

    private Texture2D? ScreenshotOf(SaveSlot slot)
    {   // Keyed on the file and its write moment, so a rewritten save shows its new picture
        string key = slot.Path + slot.Written.Ticks;
        if (_screenshots.TryGetValue(key, out Texture2D? texture)) return texture;
        // A missing screenshot is cached as null too, so it is not looked up again.
        return _screenshots[key] = slot.Screenshot is { } png ? Png.Texture(png) : null;
    }

    private void Rename(NameEntry entry)
    {   // The title, the name centred with its typing place blinking, and the key grid with
        // the highlighted key under the cursor.
        CentredImage(MenuImages.EnterNameTitle, ListCentre, NameTitleTop);
        string name = entry.Name;
        int x = ListCentre - _ui.Main.Width(name) / 2;
        Rgba blink = entry.Pulse.Now(NameEntry.PulseFrom, NameEntry.PulseTo);
        for (int i = 0; i < name.Length; i++)
        {   // the letter at the typing place blinks
            string letter = name[i].ToString();
            _ui.Text(this, _ui.Main, letter, x, NameTop, i == entry.Slot ? blink : Style.Text);
            x += _ui.Main.Width(letter);
        }
        // A typing place at or past the end has no letter to blink, so a line is drawn there
        // instead.
        if (entry.Slot >= name.Length)   // a blinking line after the name when typing at its end
        {
            DrawRect(new Rect2(x + 1, NameTop + _ui.Main.LineHeight - 2, 6, 1), _ui.Tint(blink));
        }
        const string keys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<>|*_^\"'()!- ~`\\";
        for (int i = 0; i < keys.Length; i++)
        {
            // 13 keys per row, 15 px apart. For example, key 14 is at (75, 125).
            Vector2I at = Grid + new Vector2I(i % 13 * KeySize, i / 13 * KeySize);
            string glyph = keys[i].ToString();
            if (i == entry.Key) _ui.Image(this, MenuImages.KeyCursor, at.X, at.Y, color: blink);
            // The glyph is centred in its 15 px cell and nudged 1 px down.
            _ui.Text(this, _ui.Main, glyph, at.X + (KeySize - _ui.Main.Width(glyph)) / 2,
                at.Y + (KeySize - _ui.Main.LineHeight) / 2 + 1,
                i == entry.Key ? KeyUnderCursor : Style.Text);
        }
    }

    // The game centres by its own widths.
    private void CentredImage(RecordId image, int centre, int top) =>
        _ui.Image(this, image, centre - _ui.Size(image).X / 2, top);

    private void CentredText(string text, int centre, int top, Rgba color) =>
        _ui.Text(this, _ui.Main, text, centre - _ui.Main.Width(text) / 2, top, color);
}
