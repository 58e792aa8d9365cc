/*
 * Drives the system panel as a small state machine: `_page` holds the current page object, and
 * every input call (`MoveCursor`, `Sideways`, `Accept`, `Back`, `Point`) is forwarded to it. Pages
 * switch by building the sub-menu they need and calling `FadeFrom` or `ToList`, which snapshot the
 * page being left into `Outgoing` for a cross-fade. `Step` must run once per frame to advance both
 * fades and every open sub-menu. A page reports a non-null `PauseExit` from `Accept`, or sets
 * `Ended`, when the caller must leave the panel.
 */
namespace DRADALIA.Core.Ui;

using DRADALIA.Core.Characters;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

/// <summary>
/// The system panel. In the pause it offers save, load, options, theatre, credits, help and quit. At the title it offers
/// new game, load game, options and quit, and in combat it offers options, flee and quit. It rides the pause's fade chain,
/// and the pause acts on the exit it reports.
/// </summary>
public sealed class SystemMenu
{
    private readonly PluginSet _plugins;
    private readonly MenuText _text;
    private readonly string _savesFolder;
    private readonly Func<string, IReadOnlyList<SaveSlot>> _listSaves;
    private readonly Func<RecordId, bool> _isSet;
    private readonly Func<ScreenInfo> _screen;
    private readonly Func<bool> _unsaved;
    /// <summary>
    /// The current page; it is replaced, never mutated, and all input goes to it.
    /// </summary>
    private ISystemPage _page;

    public SystemMenu(PluginSet plugins, Settings settings, Party party, string savesFolder, Func<string, IReadOnlyList<SaveSlot>>? listSaves = null, Func<RecordId, bool>? isSet = null, bool? combat = null, Func<ScreenInfo>? screen = null, bool title = false, Func<bool>? unsaved = null)
    {
        Title = title;
        Style = title ? SystemStyle.Title : SystemStyle.Pause;
        // With no callback, no story flag counts as set.
        _isSet = isSet ?? (_ => false);
        _screen = screen ?? (() => ScreenInfo.Default);
        // With no callback, progress is treated as unsaved, so the quit warning shows.
        _unsaved = unsaved ?? (() => true);
        _plugins = plugins;
        _text = MenuText.From(plugins);
        Settings = settings;
        Party = party;
        _savesFolder = savesFolder;
        _listSaves = listSaves;
        // combat null means pause or title. The pause list is every SystemItem in enum order minus
        // NewGame, LoadGame and Flee. A combat value of true adds Flee between Options and Quit.
        Items = new(combat is null
            ? (title ? [SystemItem.NewGame, SystemItem.LoadGame, SystemItem.Options, SystemItem.Quit]
                : System.Linq.Enumerable.Where(Enum.GetValues<SystemItem>(), i => i is not (SystemItem.NewGame or SystemItem.LoadGame or SystemItem.Flee)).ToList())
            : combat.Value ? [SystemItem.Options, SystemItem.Flee, SystemItem.Quit]
            : [SystemItem.Options, SystemItem.Quit]);
        _page = new ListPage(this);
    }

    public Settings Settings { get; }
    public bool Title { get; }
    public SystemStyle Style { get; }
    /// <summary>
    /// Passed to WidgetFade as the per-step amount for both the incoming and outgoing page.
    /// </summary>
    public int FadeStep => Title ? 20 : 60;
    public PauseExit? Ended { get; private set; }
    public MenuPulse Pulse { get; } = new(1, 20);
    public byte PageAlpha { get; private set; } = 255;
    /// <summary>
    /// True while the current page is below full alpha or an outgoing page is still drawn.
    /// </summary>
    public bool Fading => PageAlpha < 255 || Outgoing is not null;
    public Party Party { get; }
    public MenuList<SystemItem> Items { get; }
    public SystemPage Page => _page.Kind;
    public OptionsMenu? Options { get; private set; }
    public void ScreenChanged() => Options?.Refresh(_screen());
    public SaveMenu? Saves { get; private set; }
    public NameEntry? Rename { get; private set; }
    public TheatreMenu? Theatre { get; private set; }


    /// <summary>The page we came from, for the cross-fade back; it holds its own last pose.</summary>
    public SystemScreen? Outgoing { get; private set; }
    public byte OutgoingAlpha { get; private set; }
    /// <summary>Whether the options page has its volume slider selected.</summary>
    public bool OnVolume => Page == SystemPage.Options && Options!.OnVolume;
    /// <summary>
    /// False while the quit question is open, even though the list page is underneath.
    /// </summary>
    public bool OnList => Page == SystemPage.List && Quitting is null;
    public MenuOverlay Overlay { get; } = new();
    public MenuChoice? Quitting => Overlay.Choice;

    /// <summary>One list row's name: a message number, or literal text where there is none for the command.</summary>
    public string Label(SystemItem item)
    {
        // The item's integer value indexes Lines, so the array must follow the SystemItem order. A
        // -1 entry falls back to literal text: "Quit Game" for Quit, and "Credits" for any other
        // such item.
        int line = Lines[(int)item];
        return line >= 0 ? _text[line] : item == SystemItem.Quit ? "Quit Game" : "Credits";
    }

    public void Step()
    {
        PageAlpha = (byte)WidgetFade.In(PageAlpha, FadeStep);
        if (Outgoing is not null)
        {
            // Once the outgoing page reaches zero alpha its snapshot is dropped, which also ends
            // Fading unless the new page is still coming in.
            OutgoingAlpha = (byte)WidgetFade.Out(OutgoingAlpha, FadeStep);
            if (OutgoingAlpha == 0) Outgoing = null;
        }
        Pulse.Step();
        Overlay.Step();
        Options?.Step();
        Saves?.Step();
        Rename?.Step();
        Theatre?.Step();
    }

    public void MoveCursor(int by) => _page.MoveCursor(by);
    public void Sideways(int by) => _page.Sideways(by);
    public PauseExit? Accept() => _page.Accept();

    public bool Start()
    {
        // At the title, Start on the list acts as Accept, and its exit is discarded here. The
        // title Quit path still records its exit in Ended.
        if (Title && Page == SystemPage.List) { Accept(); return true; }
        // On the name entry, Start forwards to the entry and then settles it, which may end the
        // title or return to options.
        if (Page == SystemPage.Rename) { Rename!.Start(); CloseRename(); return true; }
        return Back();
    }

    public bool Back() => _page.Back();
    public bool Clear() => Page == SystemPage.Options && Options!.Clear();
    public void Point(int row) => _page.Point(row);
    public void PointQuit(int choice) => Quitting?.Choices.Point(choice);

    public const string QuitToDesktop = """Quit to Desktop""";
    public const string ReturnToTitle = """Return to Title""";
    public const string Unsaved = """Unsaved progress will be lost.""";
    // The gap between the question and its choices when the unsaved warning shows.
    public const int QuitGap = 8;

    void AskQuit()
    {
        bool unsaved = _unsaved();
        // With nothing unsaved, the question text is empty and the gap is 0. The third choice is
        // message 374, which AnswerQuit maps to no exit.
        Overlay.Ask(MenuChoice.Question(unsaved ? Unsaved : "", [QuitToDesktop, ReturnToTitle, _text[374]]) with
        { Gap = unsaved ? QuitGap : 0 });
    }

    PauseExit? AnswerQuit(int choice)
    {
        // The overlay closes before the choice is mapped, so even a null answer leaves the list
        // usable again.
        Overlay.CloseChoice();
        // Choice 0 gives PauseExit.Quit and 1 gives ToTitle. Any other index, such as 2, just
        // dismisses the question.
        return choice switch { 0 => PauseExit.Quit, 1 => PauseExit.ToTitle, _ => null };
    }

    /// <summary>Hands a text entry back once it is closed, and the list back once the save menu is.</summary>
    public void Settle()
    {
        CloseRename();
        // Only a save menu that reports Closed sends the panel back to the list; an open one is
        // left alone.
        if (Saves is { Closed: true }) ToList();
    }

    /// <summary>The party member the name entry renames.</summary>
    Character? Alaron => Party.Slots.FirstOrDefault(m => m?.Entity == GameState.Alaron);

    public static readonly RecordId HelpScript = RecordId.Hex("dialogue", 1355);

    /// <summary>Opens the theatre page over the list, or at once (fade off).</summary>
    public void ShowTheatre(bool fade = true)
    {
        // Without a fade, any outgoing page is dropped and the theatre shows at full alpha at
        // once.
        if (fade) FadeFrom(); else { Outgoing = null; PageAlpha = 255; OutgoingAlpha = 0; }
        Theatre = new(_plugins, _isSet);
        _page = new TheatrePage(this);
    }

    /// <summary>Fades the page in from nothing, with no outgoing page behind it.</summary>
    public void FadeIn()
    {
        Outgoing = null;
        PageAlpha = 0;
        OutgoingAlpha = 0;
    }

    /// <summary>On the title a confirmed name starts the story, and a cancelled one goes back to the list; in the game it
    /// renames Alaron and returns to the options page.</summary>
    void CloseRename()
    {
        // Does nothing until the entry reports Closed, so it is safe to call after every key.
        if (Rename is not { Closed: true } entry) return;
        if (Title)
        {
            // A confirmed title name sets Ended and keeps Rename. The Ended guards in TypeName,
            // NameKey and RenamePage then ignore further input.
            if (entry.Chosen is { } name) Ended = PauseExit.NewGame(name);
            else { ToList(); Rename = null; }
            return;
        }
        // Snapshots the rename page before Rename is cleared for the same reason; the retained
        // Options object is shown again.
        FadeFrom();
        if (entry.Chosen is { } chosen && Alaron is { } who) who.Name = chosen;
        Rename = null;
        _page = new OptionsPage(this);
    }

    public bool TypeName(char c)
    {
        // Returns false if no entry is open, the title has already ended, or the entry refuses the
        // character. The caller can then use the key elsewhere.
        if (Rename is not { } entry || Ended is not null || !entry.Type(c)) return false;
        Settle();
        return true;
    }

    public bool RubOutName() => NameKey(e => e.RubOut());
    public bool ConfirmName() => NameKey(e => e.Confirm());
    public bool CancelName() => NameKey(e => e.Back());

    bool NameKey(Action<NameEntry> act)
    {
        if (Rename is not { } entry || Ended is not null) return false;
        act(entry);
        Settle();
        return true;
    }

    /// <summary>Keeps the page being left over the new one while the fresh one fades in; the options page leaves as a copy
    /// of its state.</summary>
    void FadeFrom(OptionsMenu? options = null)
    {
        var page = Page;
        // A caller-supplied copy wins. Otherwise, leaving the options page stores a copy, so later
        // edits to the live menu don't alter the fading image. Saves, Rename and Theatre are
        // stored as the live objects.
        Outgoing = new(page, options ?? (Page == SystemPage.Options ? Options?.Copy() : Options), Saves, Rename, Theatre);
        PageAlpha = 0;
        OutgoingAlpha = 255;
    }

    void ToList()
    {
        FadeFrom();
        _page = new ListPage(this);
        // Saves and Theatre are dropped on return to the list, but Options and Rename are kept.
        Saves = null;
        Theatre = null;
        Pulse.Reset();
    }

    public static readonly Rgba TextColor = PartyMenu.TextColor;

    /// <summary>Each item's message number; -1 for the items that have none.</summary>
    private static readonly int[] Lines = [160, 377, 161, 162, -1, 173, 378, 159, -1];

    sealed class ListPage(SystemMenu menu) : ISystemPage
    {
        public SystemPage Kind => SystemPage.List;

        /// <summary>
        /// An open quit question takes the cursor first; the list moves only when the overlay does
        /// not consume the input.
        /// </summary>
        public void MoveCursor(int by) { if (!menu.Overlay.MoveCursor(by)) menu.Items.Move(by); }
        public void Sideways(int by) { }

        public PauseExit? Accept()
        {
            // While the quit question is open, Accept answers it with the question's cursor
            // instead of running the highlighted item.
            if (menu.Quitting is { } question) return menu.AnswerQuit(question.Choices.Cursor);
            switch (menu.Items.Current)
            {
                case SystemItem.NewGame:
                    menu.FadeFrom();
                    // The entry starts from Alaron's current name, or from "Alaron" when he is not
                    // in the party.
                    menu.Rename = new NameEntry(menu.Alaron?.Name ?? "Alaron");
                    menu._page = new RenamePage(menu);
                    return null;
                case var slots and (SystemItem.LoadGame or SystemItem.SaveGame):
                    menu.FadeFrom();
                    // Only SaveGame opens the save menu in saving mode; LoadGame opens the same
                    // menu for loading.
                    menu.Saves = SaveMenu.From(menu._plugins, slots == SystemItem.SaveGame, menu._savesFolder, menu._listSaves);
                    menu._page = new SavesPage(menu);
                    return null;
                case SystemItem.Options:
                    menu.FadeFrom();
                    menu.Options = new OptionsMenu(menu.Settings, !menu.Title, menu._screen());
                    menu._page = new OptionsPage(menu);
                    return null;
                case SystemItem.Flee:
                    return PauseExit.Flee;
                case SystemItem.Theater:
                    menu.ShowTheatre();
                    return null;
                case SystemItem.Credits:
                    return PauseExit.Credits;
                case SystemItem.Help:
                    return PauseExit.Help;
                case SystemItem.Quit:
                    // The title quits at once, records the exit in Ended, and returns it. The
                    // pause asks first.
                    if (menu.Title) return menu.Ended = PauseExit.Quit;
                    menu.AskQuit();
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns false when no question is open, so the caller handles the back key itself.
        /// </summary>
        public bool Back() { if (menu.Quitting is null) return false; menu.Overlay.CloseChoice(); return true; }
        public void Point(int row) { if (menu.Quitting is null) menu.Items.Point(row); }
    }

    sealed class OptionsPage(SystemMenu menu) : ISystemPage
    {
        public SystemPage Kind => SystemPage.Options;
        public void MoveCursor(int by) => menu.Options!.MoveCursor(by);
        public void Sideways(int by) => menu.Options!.Change(by);

        public PauseExit? Accept()
        {
            var before = menu.Options!;
            // The copy taken before Accept is what fades out if the accept changes the options
            // sub-page or opens the name entry.
            var was = before.Copy();
            // A rename link with no Alaron in the party falls through to the sub-page check
            // instead.
            if (before.Accept() == OptionLink.RenameCharacter && menu.Alaron is { } who)
            {
                menu.FadeFrom(was);
                menu.Rename = new NameEntry(who.Name);
                menu._page = new RenamePage(menu);
            }
            else if (before.Page != was.Page) menu.FadeFrom(was);
            return null;
        }

        public bool Back()
        {
            var options = menu.Options!;
            var was = options.Copy();
            // When the options menu has no deeper page to leave, Back returns to the list;
            // otherwise it cross-fades from the pre-back copy. Either way the key counts as
            // handled.
            if (!options.Back()) menu.ToList();
            else menu.FadeFrom(was);
            return true;
        }

        public void Point(int row) => menu.Options!.Point(row);
    }

    sealed class SavesPage(SystemMenu menu) : ISystemPage
    {
        public SystemPage Kind => SystemPage.Saves;
        public void MoveCursor(int by) => menu.Saves!.MoveCursor(by);
        public void Sideways(int by) => menu.Saves!.Shift(by);

        public PauseExit? Accept()
        {
            var saves = menu.Saves!;
            saves.Accept();
            // The save menu decides when it is done; the panel returns to the list only after
            // that.
            if (saves.Closed) menu.ToList();
            return null;
        }

        public bool Back()
        {
            var saves = menu.Saves!;
            saves.Back();
            if (saves.Closed) menu.ToList();
            return true;
        }

        public void Point(int row) => menu.Saves!.Point(row);
    }

    sealed class RenamePage(SystemMenu menu) : ISystemPage
    {
        public SystemPage Kind => SystemPage.Rename;
        // Up/Down move the highlight a row at a time, Left/Right along its row.
        public void MoveCursor(int by) => menu.Rename!.Move(0, by);
        public void Sideways(int by) => menu.Rename!.Move(by, 0);

        public PauseExit? Accept()
        {
            // After a title name has ended the panel, further accepts do nothing and report no new
            // exit.
            if (menu.Ended is not null) return null;
            menu.Rename!.Accept();
            menu.CloseRename();
            // Non-null only at the title after a confirmed name, in which case it carries the
            // NewGame exit.
            return menu.Ended;
        }

        public bool Back()
        {
            if (menu.Ended is not null) return true;
            menu.Rename!.Back();
            menu.CloseRename();
            return true;
        }

        public void Point(int row) { }
    }

    sealed class TheatrePage(SystemMenu menu) : ISystemPage
    {
        public SystemPage Kind => SystemPage.Theatre;
        public void MoveCursor(int by) => menu.Theatre!.MoveCursor(by);
        public void Sideways(int by) { }

        public PauseExit? Accept()
        {
            var theatre = menu.Theatre!;
            theatre.Accept();
            // Reports an exit only once the theatre has a chosen movie; otherwise the page stays
            // open.
            return theatre.Chosen is { } movie ? PauseExit.Theatre(movie) : null;
        }

        /// <summary>
        /// Back always leaves the theatre for the list and counts as handled.
        /// </summary>
        public bool Back() { menu.ToList(); return true; }
        public void Point(int row) => menu.Theatre!.Point(row);
    }
}
