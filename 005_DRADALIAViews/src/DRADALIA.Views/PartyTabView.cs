/*
 * Draws the pause menu's Party tab for whichever window it holds: the party menu itself, or a
 * barter, training or after-battle window over it. Each Draw method first checks that a member is
 * shown and that its part belongs to the current window, then points the shared _canvas at one
 * child layer, and most translate that layer by _origin. After that they call the same helpers
 * (List, Items, SkillRows, SpellRows, Details, Help), which all paint on whatever _canvas holds.
 * Mouse input runs the other way: Hover takes the pointer back into frame space by subtracting
 * _origin and asks the same layouts which row lies under it. TabRowAt reads _listLayout, which
 * List caches while drawing, so hit-testing follows the last drawn position of the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

/// <summary>
/// The pause menu's Party tab: its background, the portrait header, and the
/// panel where the Items and the four progression lists live.
/// </summary>
public partial class PartyTabView : Control, IPauseTab<IPartyWindow>
{
    /// <summary>
    /// Frame measurements in pixels. FrameHeight serves as the bottom of the after-battle text
    /// clips; ShownSize and OtherSize are the edges of the big and the small header portraits.
    /// </summary>
    private const int FrameWidth = 320;
    private const int FrameHeight = 240;
    private const int ShownSize = 40;
    private const int OtherSize = 24;
    /// <summary>
    /// OtherSize also sets the third spell icon's offset in SpellRows. MemberPortrait is the square
    /// edge of a crafting row's portrait.
    /// </summary>
    private const int SlotSize = 16;
    private const int DetailsIndent = 16;
    private const int MemberPortrait = 25;

    private readonly UiPainter _ui;
    /// <summary>
    /// Written by List whenever it draws the menu's current list, including its slide shift, and
    /// read by TabRowAt to hit-test that list.
    /// </summary>
    private ListLayout _listLayout;
    /// <summary>
    /// Where the frame's top-left sits in the control. The layers are translated by it, and Hover
    /// subtracts it from the mouse point.
    /// </summary>
    private Godot.Vector2I _origin;
    /// <summary>
    /// The layer the helpers draw on; each Draw method sets it before drawing anything.
    /// </summary>
    private CanvasItem _canvas;
    private readonly Control _listClip;
    private readonly Control _listLayer;
    private readonly Control _craftingLayer;
    private readonly Control _detailsLayer;
    private readonly Control _windowLayer;
    private readonly Control _overlay;
    private IPartyWindow _window;

    /// <summary>Redraws when the tab is resized.</summary>
    public override void _Notification(int what)
    {
        // Centred pieces like the confirmation depend on Size, so a resize needs a fresh draw.
        if (what == NotificationResized) QueueRedraw();
    }

    /// <summary>Steps the window while asked to, and redraws every physics frame.</summary>
    public override void _PhysicsProcess(double delta)
    {
        // The window advances only while StepsWindow is set. A redraw is queued regardless, so
        // fades and slides keep animating.
        if (StepsWindow) Window.Step();
        QueueRedraw();
    }

    /// <summary>The mouse moves the cursor to the row it is over, and the wheel moves it a row at a time.</summary>
    public override void _GuiInput(Godot.InputEvent @event)
    {
        // The empty body is deliberate: a handled hover falls through to the redraw and
        // AcceptEvent below. Motion that misses every row drops into the else-if, is not a button,
        // and returns unaccepted.
        if (@event is InputEventMouseMotion move && Hover(move.Position)) { }
        else if (@event is InputEventMouseButton {Pressed: true} button &&
            button.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            Window.MoveCursor(button.ButtonIndex == MouseButton.WheelUp ? -1 : 1);
        else return;
        // Reached only when the cursor moved, so the event is consumed here and goes no further up
        // the tree.
        QueueRedraw();
        AcceptEvent();
    }

    /// <summary>Puts the cursor on the row under the mouse, where no popup is open.</summary>
    private bool Hover(Godot.Vector2 point)
    {
        // Rows are laid out in frame coordinates, so the point is shifted by _origin. For example,
        // a mouse at (200, 130) with origin (0, 20) tests (200, 110).
        Vector2 local = point - (Vector2)_origin;
        // Cases are tried in order, and any window with a popup or message open falls through to
        // false.
        switch (Window)
        {
            // A barter tests its pile first; true marks the pile side for Point.
            case BarterMenu {HasPopup: false} bm when BarterMenu.PileLayout.RowAt(bm.Pile, local.X, local.Y) is { } row:
                bm.Point(true, row);
                break;
            // This uses the inventory's unshifted layout, not _listLayout, because the barter's
            // party list never slides.
            case BarterMenu {HasPopup: false} bm when PartyMenu.Layout(PartyList.Inventory).RowAt(Menu.Inventory, local.X, local.Y) is { } kept:
                bm.Point(false, kept);
                break;
            // Only the list the trainer is on is hit-tested.
            case TrainingMenu {HasPopup: false} tm when (tm.OnSpells
                ? TrainingMenu.Layout.RowAt(tm.Spells, local.X, local.Y)
                : TrainingMenu.Layout.RowAt(tm.Skills, local.X, local.Y)) is { } picked:
                tm.Point(picked);
                break;
            // On the party menu's own tab, crafting takes precedence over the list (see TabRowAt).
            case PartyMenu {Message: null} pm when TabRowAt(pm, local) is { } tab:
                pm.Point(tab);
                break;
            // After battle, the hover drives the underlying party menu.
            case PostBattleMenu {HasPopup: false} pb when TabRowAt(pb.Party, local) is { } who:
                pb.Party.Point(who);
                break;
            // No match leaves the event unaccepted, as _GuiInput returns.
            default: return false;
        }

        return true;
    }

    /// <summary>The row the cursor is over in the tab's list, if it is over the list.</summary>
    private int? TabRowAt(PartyMenu menu, Vector2 at) => menu.Crafting is { } crafting
        ? crafting.Layout.RowAt(crafting.Rows, at.X, at.Y)
        : menu.List switch
        {
            PartyList.Inventory => _listLayout.RowAt(menu.Inventory, at.X, at.Y),
            PartyList.Stats => _listLayout.RowAt(menu.Stats, at.X, at.Y),
            PartyList.Skills => _listLayout.RowAt(menu.Skills, at.X, at.Y),
            _ => _listLayout.RowAt(menu.Spells, at.X, at.Y),
        };

    /// <summary>
    /// Setting a new window queues a redraw, so the tab shows it on the next frame.
    /// </summary>
    public IPartyWindow Window
    {
        get => _window;
        set
        {
            _window = value;
            QueueRedraw();
        }
    }

    /// <summary>The party menu the window works from, whatever window it is.</summary>
    public PartyMenu Menu => Window.Menu;

    /// <summary>Whether the window is the party menu itself rather than a window over it.</summary>
    public bool OwnTab => ReferenceEquals(Window, Menu);

    /// <summary>Whether the details pane is held open.</summary>
    public bool DetailsOpen => Window.DetailsPane.Held;

    /// <summary>
    /// Settable alpha for the window. None of the drawing here reads it.
    /// </summary>
    public float WindowAlpha { get; set; }

    /// <summary>How strongly the plain background veils the tab, 0 to 1.</summary>
    public float Veil { get; set; }

    /// <summary>Whether the tab steps its window every physics frame.</summary>
    public bool StepsWindow { get; set; }

    /// <summary>
    /// How the pause menu hands its model in; this goes through Window, so the redraw follows.
    /// </summary>
    IPartyWindow IPauseTab<IPartyWindow>.Model
    {
        set => Window = value;
    }

    /// <summary>
    /// A hidden tab stops processing, which also stops stepping and redraws, and lets mouse events
    /// pass through it untouched.
    /// </summary>
    void IPauseTab.Activate(bool showing)
    {
        ProcessMode = showing ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        MouseFilter = showing ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
    }

    /// <summary>The window's background, box and controls, and its own content.</summary>
    private void DrawWindow()
    {
        // Only windows over the party menu are drawn here; the menu's own tab is drawn by
        // DrawLists and DrawCrafting.
        if (Menu.Shown is null || OwnTab) return;
        _canvas = _windowLayer;
        // All window drawing uses frame coordinates from here on.
        _windowLayer.DrawSetTransform(_origin);
        switch (Window)
        {
            case BarterMenu barter: DrawBarter(barter); break;
            case TrainingMenu training: DrawTraining(training); break;
            case PostBattleMenu pb: DrawPostBattle(pb); break;
            // Each new IPartyWindow type needs a case here, or drawing it throws.
            default: throw new NotSupportedException("The Party tab has no drawing for a " + Window.GetType().Name + ".");
        }
    }

    /// <summary>
    /// Frame positions of the parchment's gold or price line and of the help text's top-left.
    /// </summary>
    private static readonly Godot.Vector2I ClassicGoldLine = new(30, 169);
    private static readonly Godot.Vector2I HelpText = new(23, 70);
    /// <summary>
    /// Titles are centred on x 90, and their foot sits at the given y. For example, a 40x10 title
    /// with foot 85 is drawn at (70, 75).
    /// </summary>
    private const int PileTitleCentre = 90;
    private const int PileTitleFoot = 85;
    private const int HelpRight = 149;
    private const int PostBattleTitleFoot = 88;
    private const int TrainTitleFoot = 86;

    /// <summary>The highlight color of the barter's two lists: the list the cursor is in gets the highlight.</summary>
    private (Rgba party, Rgba pile) Cursors(BarterMenu barter) => barter.OnPile
        ? (PartyMenu.TextColor, Menu.HighlightNow)
        : (Menu.HighlightNow, PartyMenu.TextColor);

    /// <summary>The two lists, the parchment, its gold count, and a help text where there is one.</summary>
    private void DrawBarter(BarterMenu barter)
    {
        (Rgba partyCursor, Rgba pileCursor) = Cursors(barter);
        // Party list at no shift, highlighted only when the cursor is on the party side.
        List(0, _ui.Slim, partyCursor);
        // The pile's parchment goes first so that its title, rows and gold line lie on it.
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        Godot.Vector2I size = _ui.Size(barter.Title);
        _ui.Image(_canvas, barter.Title, PileTitleCentre - size.X / 2, PileTitleFoot - size.Y);
        Items(barter.Pile, BarterMenu.PileLayout, _ui.Slim, pileCursor);
        _ui.Text(_canvas, _ui.Slim, barter.PileLine, ClassicGoldLine.X, ClassicGoldLine.Y, PartyMenu.TextColor);
        // Help is drawn last, on its own parchment at the same position, so it lies over the pile.
        if (barter.Help is { } help) Help(help);
    }

    /// <summary>A help text on its own parchment.</summary>
    private void Help(string text)
    {
        // The same position as the pile's parchment, so whatever the help is drawn after sits
        // beneath it.
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        // Wraps between HelpText.X and HelpRight, down to the control's height.
        _ui.Text(_canvas, _ui.Main, text,
            HelpText.X, HelpText.Y, new ScreenRect(HelpText.X, HelpText.Y, HelpRight, (int)Size.Y), PartyMenu.TextColor);
    }

    /// <summary>The make-sure, in the middle of the screen: what it asks, and the answers, the cursor one of them.</summary>
    private void Confirm(BarterConfirm confirm, Rgba cursor)
    {
        // Called from Popups after the overlay layer's transform is reset, so these sizes are in
        // control coordinates, not frame ones.
        UiFont font = _ui.Main;
        Godot.Vector2I screen = (Godot.Vector2I)Size;
        const int width = 160;
        // Horizontally centred, 160 wide. On a 320-wide control, left is 80 and right 240.
        int left = (screen.X - width) / 2;
        int right = left + width;
        int textHeight = font.Layout.Height(confirm.Text, left, right, 1, 1);
        IReadOnlyList<BarterOption> options = confirm.Options.Rows;
        // The text's wrapped height, one line per option, and an 8px gap between them. For 20px of
        // text and 2 options of 10px each, that is 48.
        int height = textHeight + options.Count * font.LineHeight + 8;
        int top = (screen.Y - height) / 2;
        // The panel reaches 4px above and below the content.
        _ui.Images.DrawPanel(_canvas, _ui.Images.Around(new ScreenRect(left, top - 4, right, top + height + 4)), 1);
        _ui.Text(_canvas, font, confirm.Text, left, top, new ScreenRect(left, top, right, top + textHeight), BarterConfirm.TextColor);
        int at = top + textHeight + 8;
        // Each option gets its own line under the text; only the one at Options.Cursor takes the
        // cursor color.
        for (int i = 0; i < options.Count; i++)
            _ui.Text(_canvas, font, options[i].Text, left, at + i * font.LineHeight, new ScreenRect(left, at, right, top + height),
                i == confirm.Options.Cursor ? cursor : BarterConfirm.OptionColor);
    }

    /// <summary>The member list, then the trainer's title, rows, price lines and any help text on one parchment.</summary>
    private void DrawTraining(TrainingMenu training)
    {
        // The party list's cursor shows only while the trainer follows it (see MemberCursor).
        List(0, _ui.Slim, MemberCursor(training));
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        Godot.Vector2I size = _ui.Size(training.Title);
        _ui.Image(_canvas, training.Title, PileTitleCentre - size.X / 2, TrainTitleFoot - size.Y);
        // Same layout constant as Hover uses, so the drawn rows and the hit-tested rows agree.
        TrainerRows(training, TrainingMenu.Layout, _ui.Slim);
        // Price lines start at the gold line's y and stack downward.
        int line = ClassicGoldLine.Y;
        foreach (string piece in training.PriceLines)
        {
            _ui.Text(_canvas, _ui.Slim, piece, ClassicGoldLine.X, line, PartyMenu.TextColor);
            line += _ui.Main.LineHeight; // the lines stand one main height apart, whichever font draws them
        }

        if (training.Help is { } help) Help(help);
    }

    /// <summary>The color the party list's cursor stands in while the trainer's list is open.</summary>
    private Rgba MemberCursor(TrainingMenu training) => training.Followed ? Menu.HighlightNow : PartyMenu.TextColor;

    /// <summary>The trainer's spells or skills, whichever it is on.</summary>
    private void TrainerRows(TrainingMenu training, ListLayout layout, UiFont font)
    {
        // The highlight always comes from the menu; which list shows follows OnSpells, as in
        // Hover.
        if (training.OnSpells) SpellRows(training.Spells, layout, font, Menu.HighlightNow);
        else SkillRows(training.Skills, layout, font, Menu.HighlightNow);
    }

    /// <summary>The after-battle parchment: its title, what was earned, who levelled, and the cost lines.</summary>
    private void DrawPostBattle(PostBattleMenu window)
    {
        // Unlike barter and training, no party list is drawn beside this parchment.
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        Godot.Vector2I heading = _ui.Size(window.Title);
        _ui.Image(_canvas, window.Title, PileTitleCentre - heading.X / 2, PostBattleTitleFoot - heading.Y);
        (int left, int top, int width) = PostBattleMenu.EarnedPlace;
        _ui.Text(_canvas, _ui.Slim, window.Earned, left, top, new ScreenRect(left, top, left + width, FrameHeight), PartyMenu.TextColor);
        // The levelled lines start below the earned text's height, measured with the main font's
        // layout though drawn slim, plus LevelPlace's third item as a gap.
        int line = top + _ui.Main.Layout.Height(window.Earned, left, left + width, 1, 1) + PostBattleMenu.LevelPlace.Item3;
        (int levelLeft, int levelWidth, _) = PostBattleMenu.LevelPlace;
        foreach (string text in window.Levelled)
        {
            _ui.Text(_canvas, _ui.Slim, text, levelLeft, line, new ScreenRect(levelLeft, line, levelLeft + levelWidth, FrameHeight), PartyMenu.TextColor);
            // Each levelled line moves the next one down by its own wrapped height, so long lines
            // push the rest down.
            line += _ui.Slim.Layout.Height(text, levelLeft, levelLeft + levelWidth, 1, 1);
        }

        (int leftCost, int topCost, int gap) = PostBattleMenu.CostPlace;
        foreach (string text in window.CostLines)
        {
            _ui.Text(_canvas, _ui.Slim, text, leftCost, topCost, PartyMenu.TextColor);
            topCost += gap;
        }
    }

    /// <summary>The party's list with its title, the old and the new one both while a slide runs.</summary>
    private void DrawLists()
    {
        // Drawn on the menu's own tab and under the after-battle window, whose parchment sits
        // beside the list.
        if (Menu.Shown is null || !OwnTab && Window is not PostBattleMenu) return;
        _canvas = _listLayer;
        MenuSlide<PartyList>? slide = Menu.Slide;
        // With no slide, only the current list is drawn, at its home place.
        if (slide is null) List(0, _ui.Slim);
        else
        {
            int home = PartyMenu.ClassicList.Left;
            const int width = 140;
            // 140 matches ListClip's width, so a list slides exactly one list-width. Direction's
            // sign sets the side.
            int shift = slide.Direction * width;
            // List takes a shift from home, hence the "- home". The old list eases from home
            // toward home+shift, and the new one from home-shift toward home. With Direction 1 at
            // the start, the old list sits at shift 0 and the new one at -140.
            List(MenuTween.Value(home, home + shift, Menu.ListChange) - home, _ui.Slim, which: slide.From);
            // The new list is drawn last and is the one List caches in _listLayout, since only it
            // matches Menu.List.
            List(MenuTween.Value(home - shift, home, Menu.ListChange) - home, _ui.Slim);
        }
    }

    /// <summary>White at a whole alpha, the crossfade's pair.</summary>
    private static Godot.Color Faded(int alpha) => new(1f, 1f, 1f, alpha / 255f);

    /// <summary>The crafting list, on the party menu's own tab.</summary>
    private void DrawCrafting()
    {
        // Crafting shows only on the menu's own tab, while a crafting menu is open.
        if (Menu.Shown is null || !OwnTab || Menu.Crafting is not { } crafting) return;
        _canvas = _craftingLayer;
        _craftingLayer.DrawSetTransform(_origin);
        // Hit-testing of these rows is in TabRowAt, through crafting.Layout.
        Crafting(crafting);
    }

    /// <summary>
    /// The details pane, for any window, drawn on its own parchment whenever the pane is showing
    /// and the window has details to show.
    /// </summary>
    private void DrawDetails()
    {
        // Details() is called here and again below in the same frame, so its result must not
        // change between the two calls.
        if (Menu.Shown is null || !Window.DetailsPane.Showing || Window.Details() is not { } shown) return;
        _canvas = _detailsLayer;
        _detailsLayer.DrawSetTransform(_origin);
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        Details(shown, ClassicDetails, _ui.Slim);
    }

    /// <summary>The fade's veil, and what the window draws over everything: its own popup.</summary>
    private void DrawOverlay()
    {
        if (Menu.Shown is null) return;
        _canvas = _overlay;
        _overlay.DrawSetTransform(_origin);
        // Veil scales the white tint's alpha. For example, 0.5 gives 127, as the cast truncates
        // 127.5.
        if (Veil > 0) _ui.Plain(_canvas, MenuImages.PartyTab, PlainPatches, 0, 0, new Rgba((byte)255, (byte)255, (byte)255, (byte)(Veil * 255)));
        // Reset so that Popups can centre on the whole control rather than the frame.
        _overlay.DrawSetTransform(Godot.Vector2.Zero);
        Popups();
    }

    /// <summary>The crafting title and rows; a member's row carries the portrait, the text and the health line.</summary>
    private void Crafting(CraftingMenu crafting)
    {
        UiFont font = _ui.Slim;
        _ui.Parchment(_canvas, ClassicParchment.X, ClassicParchment.Y);
        // The title is measured with the main font but drawn slim, centred on x 93.
        int width = _ui.Main.Width(crafting.Title);
        _ui.Text(_canvas, font, crafting.Title, 93 - width / 2, 70, PartyMenu.TextColor);
        ScreenRect bounds = crafting.Layout.Bounds;
        int x = bounds.Left;
        _ui.List(crafting.Rows, crafting.Layout, PartyMenu.TextColor, Menu.HighlightNow,
            (row, y, color) =>
            {
                // The index goes through ElementAtOrDefault, so a member index past the party, or
                // an empty slot, falls back to a plain text row.
                if (row.Member is { } at && Menu.Party.Slots.ElementAtOrDefault(at) is { } member)
                {
                    // A 25px portrait, the text 2px to its right, and the health line a line and
                    // 5px lower, flush with the portrait's edge.
                    if (Menu.Portrait(member.Entity) is { } portrait)
                        _ui.Image(_canvas, portrait, x, y, new Godot.Vector2I(MemberPortrait, MemberPortrait));
                    _ui.Text(_canvas, font, row.Text, x + MemberPortrait + 2, y, bounds, color);
                    _ui.Text(_canvas, font, row.Health ?? "", x + MemberPortrait, y + font.LineHeight + 5, bounds, color);
                }
                else _ui.Text(_canvas, font, row.Text, x, y, bounds, color);
            });
    }

    /// <summary>The barter's confirmation, and the window's own overlay over the whole screen.</summary>
    private void Popups()
    {
        Godot.Vector2I size = (Godot.Vector2I)Size;
        // Only a barter has a confirmation, and it is drawn before the overlay so the overlay
        // covers it.
        if (Window is BarterMenu {Confirm: { } confirm} bm) Confirm(confirm, bm.PopupHighlight);
        // Drawn last of everything, over the whole control size.
        _ui.Overlay(_canvas, size, Window.Overlay);
    }

    /// <summary>
    /// Draws the header: the party portraits, the shown member's name, and the aspect and school
    /// icons. Each is tweened by MemberChange from where it stood for the previous member.
    /// </summary>
    private void Portraits(Godot.Vector2I at)
    {
        Character shown = Menu.Shown!;
        // PortraitOrder lists slot indices, with the shown member first. The previous order is
        // read only while a previous member exists.
        var now = Menu.PortraitOrder.ToList();
        List<int>? before = Menu.Previous is null ? null : Menu.PreviousOrder.ToList();
        float change = Menu.MemberChange;
        // Drawing goes by ascending slot number, not by place, so later slots paint over earlier
        // ones where they overlap.
        foreach (int portrait in now.Order())
        {
            // a member without a portrait has no picture to place
            if (Menu.Portrait(Menu.Party.Slots[portrait].Entity) is not { } picture) continue;
            (Godot.Vector2I place, int size) = PortraitPlace(now.IndexOf(portrait));
            (Godot.Vector2I from, int small) = before?.IndexOf(portrait) is >= 0 and { } left ? PortraitPlace(left) : (place, size);
            // The edge grows or shrinks between 24 and 40 as the portrait moves between a small
            // place and the big one.
            int edge = MenuTween.Value(small, size, change);
            _ui.Image(_canvas, picture, at.X + MenuTween.Value(from.X, place.X, change),
                at.Y + MenuTween.Value(from.Y, place.Y, change), new Godot.Vector2I(edge, edge));
        }

        // The old name fades out while the new one fades in at the same spot.
        if (Menu.Previous is not null) _ui.Text(_canvas, _ui.Slim, Menu.Previous.Name, at.X + NameAt.X, at.Y + NameAt.Y, FadingOut(PartyMenu.TextColor, change));
        _ui.Text(_canvas, _ui.Slim, shown.Name, at.X + NameAt.X, at.Y + NameAt.Y, FadingIn(PartyMenu.TextColor, change));
        var icons = Icons(shown);
        // With no previous member, "was" equals the current icons, so nothing fades.
        IEnumerable<(RecordId icon, int left)> was = Menu.Previous is { } p ? Icons(p) : icons;
        // Icons gone from the old set fade out, matched by both image and position.
        foreach ((RecordId icon, int onLeft) in was.Except(icons))
            _ui.Image(_canvas, icon, at.X + onLeft, at.Y + IconsAt.Y, color: FadingOut(White, change));
        // An icon at the same place in both sets stays at full color (null); only new ones fade
        // in.
        foreach ((RecordId icon, int onLeft) in icons)
            _ui.Image(_canvas, icon, at.X + onLeft, at.Y + IconsAt.Y, color: was.Contains((icon, onLeft)) ? null : FadingIn(White, change));
    }

    /// <summary>Where a portrait stands: the member's own portrait big, and the rest small.</summary>
    private static (Godot.Vector2I at, int size) PortraitPlace(int i) => i == 0 ? (ShownPortrait, ShownSize) : (OtherPortraits[Math.Min(i - 1, OtherPortraits.Length - 1)], OtherSize);

    /// <summary>The aspect's icon and then the school's, laid out left to right by what is there.</summary>
    private List<(RecordId icon, int left)> Icons(Character member)
    {
        // Both icons share IconsAt's row; only their x varies.
        var icons = new List<(RecordId icon, int left)>();
        int left = IconsAt.X;
        if (MenuImages.AspectIcon(member.Aspect) is RecordId aspect)
        {
            icons.Add((aspect, left));
            // The school icon follows the aspect's width plus 2px. For example, with a 10px aspect
            // it sits at 4 + 10 + 2 = 16, and with no aspect at 4.
            left += _ui.Size(aspect).X + 2;
        }

        if (MenuImages.SchoolIcon(member.School) is RecordId school) icons.Add((school, left));
        return icons;
    }

    /// <summary>The color with its alpha eased in from nothing.</summary>
    private static Rgba FadingIn(Rgba color, float ease)
    {
        // Alpha eases from 0 to the color's own; only A is changed.
        color.A = (byte)MenuTween.Value(0, color.A, ease);
        return color;
    }

    /// <summary>The color with its alpha eased out to nothing.</summary>
    private static Rgba FadingOut(Rgba color, float ease)
    {
        // Alpha eases from the color's own to 0, the reverse of FadingIn.
        color.A = (byte)MenuTween.Value(color.A, 0, ease);
        return color;
    }

    /// <summary>
    /// Draws the equipment silhouette: one 16px icon per EquipmentSlot, placed by Slots at the
    /// slot's integer value, so every enum value needs an entry there.
    /// </summary>
    private void Silhouette(Godot.Vector2I at)
    {
        float change = Menu.SlotsChange;
        foreach (EquipmentSlot slot in Enum.GetValues<EquipmentSlot>())
        {
            int x = at.X + Slots[(int)slot].X;
            int y = at.Y + Slots[(int)slot].Y;
            var size = new Godot.Vector2I(16, 16);
            // A slot crossfades only when a previous set exists and the menu says this slot
            // changed. The old image, or the slot's empty image, fades out under the new one.
            if (Menu.PreviousSlots is { } was && Menu.SlotCrossfades(slot))
            {
                _ui.Image(_canvas, was[(int)slot] ?? MenuImages.EmptySlots[(int)slot], x, y, size, FadingOut(White, change));
                _ui.Image(_canvas, Menu.SlotImage(slot), x, y, size, FadingIn(White, change));
            }
            else _ui.Image(_canvas, Menu.SlotImage(slot), x, y, size);
        }
    }

    /// <summary>
    /// Draws a number at a point in the invariant culture, in the text color unless given another.
    /// </summary>
    private void Number(UiFont font, long value, Godot.Vector2I at, Rgba? color = null) =>
        _ui.Text(_canvas, font, value.ToString(CultureInfo.InvariantCulture), at.X, at.Y, color ?? PartyMenu.TextColor);

    /// <summary>A list's title line and its rows, at the shift the slide has walked it to; the one the cursor moves in is the party list.</summary>
    private void List(int shift, UiFont font, Rgba? cursor = null, PartyList? which = null)
    {
        // "which" draws a list other than the current one, as during a slide.
        PartyList shown = which ?? Menu.List;
        // The shift moves the whole layout, so rows, title and clips all slide together.
        ListLayout layout = PartyMenu.Layout(shown).Shifted(shift);
        ScreenRect bounds = layout.Bounds;
        // Only the current list's layout is kept for hit-testing, so the outgoing list of a slide
        // never overwrites it.
        if (shown == Menu.List) _listLayout = layout;
        RecordId title = shown switch
        {
            PartyList.Inventory => (Window as BarterMenu)?.PartyTitle ?? MenuImages.InventoryTitle,
            PartyList.Stats => MenuImages.StatsTitle,
            PartyList.Skills => MenuImages.SkillsTitle,
            _ => MenuImages.SpellsTitle,
        };
        // The title is centred over ListClip's 140px width, 20px above the rows. A 60px title at
        // left 160 goes to x 200.
        _ui.Image(_canvas, title, bounds.Left + ListClip.Size.X / 2 - _ui.Size(title).X / 2, bounds.Top - 20);
        int x = bounds.Left;
        int top = bounds.Top;
        // A cursor color passed by barter or training overrides the menu's pulsing highlight.
        Rgba highlight = cursor ?? Menu.HighlightNow;
        var color = PartyMenu.TextColor;
        // Names clip to the list's width, starting at the list's left.
        var names = new ScreenRect(bounds.Left, bounds.Top, x + ListClip.Size.X, bounds.Bottom);
        switch (shown)
        {
            case PartyList.Inventory: Items(Menu.Inventory, layout, font, highlight); break;
            case PartyList.Stats:
                _ui.List(Menu.Stats, layout, color, highlight, (row, top, c) =>
                {
                    _ui.Text(_canvas, font, row.Name, x, top, names, c);
                    // Values and changes keep the plain text color; only the name takes the
                    // cursor's color.
                    _ui.Text(_canvas, font, Num(row.Value), x + Columns.Value, top, bounds, color);
                    // A zero change draws nothing; others read like "(+3)" or "(-2)", in the loss
                    // or gain color.
                    if (row.Change is not 0) _ui.Text(_canvas, font, Change(row.Change), x + Columns.Change, top, bounds,
                        row.Change < 0 ? MenuDetailsBuilder.Loss : MenuDetailsBuilder.Gain);
                });
                // the experience lines follow the Stats rows, a little under the last
                if (Menu.Experience is { } experience)
                {
                    // Placed from the list's top by the count of all Stats rows times the row
                    // height, plus 4px.
                    int at = top + Menu.Stats.Rows.Count * layout.RowHeight + 4;
                    // All three values share one column, set by the Remaining label's width plus
                    // 4px. With a 50px label at x 160, the values stand at 214.
                    int column = x + font.Width(experience.RemainingLabel) + 4;
                    foreach ((string label, string value) in new[]
                    {
                        (experience.RemainingLabel, experience.Remaining),
                        (experience.TotalLabel, experience.Total),
                        (experience.NextLevelLabel, experience.NextLevel),
                    })
                    {
                        _ui.Text(_canvas, font, label, x, at, bounds, color);
                        _ui.Text(_canvas, font, value, column, at, bounds, color);
                        at += font.LineHeight;
                    }
                }
                break;
            case PartyList.Skills: SkillRows(Menu.Skills, layout, font, highlight); break;
            default: SpellRows(Menu.Spells, layout, font, highlight); break;
        }
    }

    /// <summary>A skill's icon and its name, the name 12px along on the icon's lines.</summary>
    private void SkillRows(MenuList<SkillRow> list, ListLayout layout, UiFont font, Rgba highlight)
    {
        var b = layout.Bounds;
        int x = b.Left;
        var names = new ScreenRect(b.Left, b.Top, x + ListClip.Size.X, b.Bottom);
        var color = PartyMenu.TextColor;
        _ui.List(list, layout, color, highlight,
            (row, top, c) =>
            {
                if (row.Icon is RecordId icon) _ui.Image(_canvas, icon, x, top);
                _ui.Text(_canvas, font, row.Name, x + 12, top, names with {Left = x + 12}, c);
                _ui.Text(_canvas, font, Num(row.Value), x + Columns.Value, top, b, color);
                // The skill change column is 95, 5px left of the Stats one.
                if (row.Change is not 0) _ui.Text(_canvas, font, Change(row.Change), x + Columns.SkillChange, top, b,
                    row.Change < 0 ? MenuDetailsBuilder.Loss : MenuDetailsBuilder.Gain);
            });
        // Scroll arrows are drawn after the rows, on top of them.
        _ui.Arrows(_canvas, list, layout);
    }

    /// <summary>Three small icons, then the rank at 36px and the name at 50px.</summary>
    private void SpellRows(MenuList<SpellRow> list, ListLayout layout, UiFont font, Rgba highlight)
    {
        var b = layout.Bounds;
        int x = b.Left;
        var names = new ScreenRect(b.Left, b.Top, x + ListClip.Size.X, b.Bottom);
        var color = PartyMenu.TextColor;
        _ui.List(list, layout, color, highlight,
            (row, top, c) =>
            {
                // The three icons sit at 0, 12 and 24. A missing one leaves its gap, so the later
                // icons stay in column.
                foreach ((RecordId? icon, int left) in new (RecordId? icon, int left)[]
                {
                    (row.Aspect, 0), (row.School, 12), (row.Symbol, OtherSize),
                })
                    if (icon is RecordId id)
                        _ui.Image(_canvas, id, x + left, top);
                // Ranks and names both use the plain columns from Columns.
                _ui.Text(_canvas, font, Num(row.Rank), x + Columns.Rank, top, b, color);
                _ui.Text(_canvas, font, row.Name, x + Columns.SpellName, top, names with {Left = x + Columns.SpellName}, c);
            });
        _ui.Arrows(_canvas, list, layout);
    }

    /// <summary>An item's wearer, its icon, its quantity where it has one, and its name.</summary>
    private void Items(MenuList<InventoryRow> list, ListLayout layout, UiFont font, Rgba cursor)
    {
        ScreenRect b = layout.Bounds;
        int x = b.Left;
        _ui.List(list, layout, PartyMenu.TextColor, cursor,
            (row, top, c) =>
            {
                // A worn item shows its wearer's 12px portrait at the row's left; this indexes
                // Slots directly.
                if (row.Wearer is { } wearer && Menu.Party.Slots[wearer] is { } member &&
                    Menu.Portrait(member.Entity) is { } portrait)
                    _ui.Image(_canvas, portrait, x, top, new Godot.Vector2I(12, 12));
                _ui.Image(_canvas, row.Item.Icon, x + 13, top, new Godot.Vector2I(12, 12));
                // A quantity of 0 is not drawn, and the name then moves left from column 42 to 30.
                if (row.Quantity != 0) _ui.Text(_canvas, font, Num(row.Quantity), x + Columns.Quantity, top, b, PartyMenu.TextColor);
                _ui.Text(_canvas, font, row.Item.Name, x + (row.Quantity != 0 ? Columns.Name : Columns.NameNoQuantity), top, b, c);
            });
        _ui.Arrows(_canvas, list, layout);
    }

    /// <summary>The details pane: the icon and title, the lines, and the footer at its place.</summary>
    private void Details(MenuDetails details, ScreenRect area, UiFont font)
    {
        // Lines stack from the area's top; each Line call returns how far to move down.
        int top = area.Top;
        if (details.Icon is RecordId picture)
        {
            Godot.Vector2I pictured = _ui.Size(picture);
            _ui.Image(_canvas, picture, area.Left, top);
            top += pictured.Y + 2; // 2px under the image before the title or the rows
            // The title's line ends at the new top, just right of the icon.
            if (details.Title is { } title) _ui.Text(_canvas, font, title, area.Left + pictured.X + 2, top - font.LineHeight, PartyMenu.TextColor);
            // 4px more before the first line.
            top += 4;
        }

        foreach (DetailLine line in details.Lines) top += Line(line, top);
        int footHeight = details.Footer.Count * font.LineHeight;
        // FooterTop wins; otherwise FooterBottom minus one line per footer row; otherwise the
        // footer follows the lines. For example, bottom 218 with 2 lines of 10 gives 198.
        int at = details.FooterTop ?? (details.FooterBottom is { } bottom ? bottom - footHeight : top);
        foreach (DetailLine line in details.Footer) at += Line(line, at);

        int Line(DetailLine line, int top)
        {
            // A line is one font line high unless a wrapped text or a right-hand image sets
            // another height; the last one of those wins.
            int height = font.LineHeight;
            int x = area.Left + (line.Indent ? DetailsIndent : 0);
            foreach (DetailPiece piece in line.Left)
            {
                switch (piece)
                {
                    case DetailText text when line.Wrap:
                        // Wrapped text spans the full area width, and its drawn height becomes the
                        // line's.
                        height = _ui.Text(_canvas, font, text.Text, x, top, new ScreenRect(area.Left, 0, area.Right, (int)Size.Y), text.Color);
                        break;
                    case DetailText text:
                        _ui.Text(_canvas, font, text.Text, x, top, text.Color);
                        // Unwrapped pieces run left to right, each starting where the last ended.
                        x += font.Width(text.Text);
                        break;
                    case DetailImage image:
                        // An image with a given Size is drawn square at that size; otherwise at
                        // its own size, with 2px after it.
                        Godot.Vector2I size = image.Size is { } given ? new Godot.Vector2I(given, given) : _ui.Size(image.Image);
                        _ui.Image(_canvas, image.Image, x, top, size);
                        x += size.X + 2;
                        break;
                }
            }

            int right = area.Right;
            // Right pieces are placed from the right edge inward, so they are walked in reverse to
            // keep their left-to-right order.
            foreach (DetailPiece piece in Enumerable.Reverse(line.Right))
                switch (piece)
                {
                    case DetailText text: right -= font.Width(text.Text); _ui.Text(_canvas, font, text.Text, right, top, text.Color); break;
                    // A right image is lifted 2px, and the line becomes its height plus 1.
                    case DetailImage image: Godot.Vector2I size = _ui.Size(image.Image); right -= size.X; _ui.Image(_canvas, image.Image, right, top - 2); height = size.Y + 1; break;
                }

            return height;
        }
    }

    /// <summary>A number in the invariant culture.</summary>
    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero and gains get a plus sign. For example, 0 gives "(+0)", 5 gives "(+5)" and -3 gives
    /// "(-3)".
    /// </summary>
    private static string Change(int change) => change >= 0 ? "(+" + Num(change) + ")" : "(" + Num(change) + ")";

    /// <summary>
    /// X offsets of the list columns, counted from the list's left edge.
    /// </summary>
    private static class Columns
    {
        public const int Quantity = 26;
        public const int Name = 42;
        public const int NameNoQuantity = 30;
        public const int Value = 79;
        public const int Change = 100;
        public const int SkillChange = 95;
        public const int Rank = 36;
        public const int SpellName = 50;
        public const int NameRight = 140;
    }

    private static readonly Godot.Rect2I PortraitPiece = new(18, 22, 134, 46);
    private static readonly Godot.Vector2I ShownPortrait = new(4, 4);
    private static readonly Godot.Vector2I NameAt = new(51, 6);
    /// <summary>
    /// X is where the first icon starts; Y is the row both icons share.
    /// </summary>
    private static readonly Godot.Vector2I IconsAt = new(4, 48);
    /// <summary>
    /// The small portrait places, in order; PortraitPlace puts extra members on the last one.
    /// </summary>
    private static readonly Godot.Vector2I[] OtherPortraits = [new(49, 17), new(78, 17), new(107, 17)];
    private static readonly Godot.Rect2I HealthPiece = new(160, 22, 140, 58);
    private static readonly Godot.Vector2I HealthBarAt = new(60, 5);
    private static readonly Godot.Vector2I HealthBarSize = new(80, 10);
    private static readonly Godot.Vector2I HpAt = new(63, 19);
    private static readonly Godot.Vector2I MaxHpAt = new(95, 19);
    private static readonly Godot.Vector2I LevelAt = new(63, 33);
    private static readonly Godot.Vector2I GoldAt = new(63, 47);
    private static readonly Godot.Rect2I SilhouettePiece = new(18, 72, 114, 142);

    /// <summary>Where each equipment slot's icon stands in the silhouette, in the slots' order.</summary>
    private static readonly Godot.Vector2I[] Slots =
    [
        new(10, 47), new(10, 66), new(10, 85), new(40, 2), new(40, 24), new(30, 43), new(50, 43), new(40, 62),
        new(40, 120), new(70, 47), new(70, 66), new(70, 85), new(90, 47), new(90, 66), new(90, 85),
    ];

    /// <summary>
    /// Its width, 140, is the width list titles centre over and names clip to.
    /// </summary>
    private static readonly Godot.Rect2I ListClip = new(160, 78, 140, 128);
    private static readonly Godot.Vector2I SliderAt = new(126, 207);
    private static readonly Godot.Vector2I ClassicParchment = new(0, 58);
    /// <summary>
    /// The area the details pane draws into; its right edge matches HelpRight.
    /// </summary>
    private static readonly ScreenRect ClassicDetails = new(23, 70, 149, 218);

    /// <summary>The patches of the tab's background the veil is drawn with.</summary>
    private static readonly PlainImage.Patch[] PlainPatches =
    [
        new(new ScreenRect(64, 35, 153, 67), 214, 140),
        new(new ScreenRect(18, 22, 66, 70), 181, 148),
        new(new ScreenRect(23, 70, 59, 118), 282, 143),
        new(new ScreenRect(59, 70, 94, 118), 277, 128),
        new(new ScreenRect(94, 70, 129, 118), 171, 164),
        new(new ScreenRect(23, 118, 59, 166), 282, 134),
        new(new ScreenRect(59, 118, 94, 166), 248, 132),
        new(new ScreenRect(94, 118, 129, 166), 167, 160),
        new(new ScreenRect(23, 166, 59, 213), 169, 164),
        new(new ScreenRect(59, 166, 94, 213), 184, 122),
        new(new ScreenRect(94, 166, 129, 213), 273, 155),
        new(new ScreenRect(218, 23, 300, 54), 236, 155),
        new(new ScreenRect(159, 29, 219, 80), 258, 135),
        new(new ScreenRect(153, 83, 237, 90), 189, 139),
        new(new ScreenRect(237, 83, 320, 90), 172, 155),
        new(new ScreenRect(168, 93, 311, 101), 169, 157),
        new(new ScreenRect(139, 97, 161, 135), 274, 153),
        new(new ScreenRect(139, 135, 161, 174), 167, 168),
        new(new ScreenRect(139, 174, 161, 212), 275, 154),
        new(new ScreenRect(239, 207, 295, 221), 246, 186),
    ];

    /// <summary>
    /// Fully opaque white, the base that FadingIn and FadingOut ease icons and slots from.
    /// </summary>
    private static readonly Rgba White = new(255, 255, 255, 255);
}
