using System;
using System.Linq;

using Godot;

using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// <summary>
/// The pause menu. The world behind it is the most recent frame, darkened.
/// </summary>
public partial class PauseMenuView : CanvasLayer
{
    /// <summary>The canvas layer the menu draws on.</summary>
    public const int MenuLayer = 10;

    /// <summary>The veil over a tab a whole tab away from the one shown.</summary>
    private const float NeighbourVeil = 0.6f;

    private readonly PluginSet _plugins;
    private readonly PauseMenu _menu;
    private readonly UiScreen _screen = new() { ForwardsMouse = true };
    private readonly ColorRect _darkness = new()
    {
        Name = "Darkness",
        Color = Colors.Transparent,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };
    private readonly Control _tabs = new()
    {
        Name = "Tabs",
        ClipContents = true,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };
    private readonly Models _models;
    private readonly PauseScrollView _scrollView;
    private readonly JournalView _journal;

    private PartyTabView _view;
    private SystemTabView _system;
    private WorldTabView _world;

    public PauseMenuView(PluginSet plugins, PauseMenu menu)
    {
        _plugins = plugins;
        _menu = menu;

        Name = "Pause menu";
        Layer = MenuLayer;
        Visible = false;

        _models = new Models(plugins);

        _darkness.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_darkness);

        _screen.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_screen);
        // Children added later draw on top, so the tabs lie under the scroll, and both lie under
        // the journal.
        _screen.Canvas.AddChild(_tabs);

        // The scroll may be absent; every use is null-checked, and ScrollFrame and ScrollLength
        // then fall back to 1000 and 1.
        _scrollView = PauseScrollView.Create(plugins, _models);
        if (_scrollView is not null)
        {
            _scrollView.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _screen.Canvas.AddChild(_scrollView);
        }

        _journal = new JournalView(plugins);
        _journal.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _screen.Canvas.AddChild(_journal);
    }

    /// <summary>
    /// The models are built only in the constructor, so a view re-added to the tree keeps using
    /// disposed models.
    /// </summary>
    public override void _ExitTree() => _models.Dispose();

    public bool IsOpen => Visible;

    /// <summary>The screen the menu's views are drawn on.</summary>
    public UiScreen Screen => _screen;

    /// <summary>The world as the player left it.</summary>
    public Image Snapshot { get; private set; }

    /// <summary>
    /// The frame the scroll is on, or 1000 where there is no scroll.
    /// </summary>
    public int ScrollFrame => _scrollView?.Frame ?? 1000;

    /// <summary>How many frames there are to play.</summary>
    public int ScrollLength => _scrollView?.Length ?? 1;

    /// <summary>Plays one of the scroll's cues.</summary>
    public void PlayScroll(ScrollCue cue) => _scrollView?.Play(cue);

    /// <summary>
    /// Opens the menu, which holds the last frame behind it.
    /// </summary>
    public void Open()
    {
        // The frame is read while the menu is still hidden, so the snapshot holds only the world.
        Snapshot = GetViewport().GetTexture().GetImage();

        _scrollView?.Restart();
        if (_scrollView is not null) _scrollView.Rendering = true;

        Bind();

        Visible = true;
        Activate();
        ShowScroll();
    }

    /// <summary>
    /// Builds each tab's view once, against its model.
    /// </summary>
    private void Bind()
    {
        _view = Show(_view, _menu.Window, (p, m) => new PartyTabView(p, m) { StepsWindow = false });
        _system = Show(_system, _menu.System, (p, m) => new SystemTabView(p, m));
        _world = Show(_world, _menu.World, (p, m) => new WorldTabView(p, m));
    }

    private T Show<T, TModel>(T view, TModel model, Func<PluginSet, TModel, T> make)
        where T : Control, IPauseTab<TModel>
    {
        // A view is built and parented only once; after that, only its model is swapped.
        if (view is not null)
        {
            view.Model = model;

            return view;
        }

        view = make(_plugins, model);
        _tabs.AddChild(view);
        view.SetAnchorsPreset(Control.LayoutPreset.TopLeft);

        return view;
    }

    /// <summary>
    /// Brings the views in step with the model.
    /// </summary>
    public void Sync()
    {
        // This returns before any view is touched, since the views stay null until Open first
        // binds them.
        if (!_menu.IsOpen)
        {
            if (Visible) Close();

            return;
        }

        // Open must run first, because Bind is what creates _view, _system and _world.
        if (!Visible)
            Open();

        if (_view.Window != _menu.Window)
            _view.Window = _menu.Window;
        _view.WindowAlpha = _menu.WindowAlpha;

        Activate();

        _world.Active = _menu.Tab == PauseTab.World;

        // The world tab's menu holds the journal. The reader's one view is shared.
        if (_world.Menu.Journal is not null || _journal.Journal is not null)
            _journal.Journal = _world.Menu.Journal;

        ShowScroll();
        Redraw();
    }

    /// <summary>Puts the renderers back asleep, and forgets the world behind the menu.</summary>
    private void Close()
    {
        Visible = false;

        if (_scrollView is not null)
            _scrollView.Rendering = false;

        Snapshot = null;
        _journal.Journal = null;

        if (_view is not null) _view.ProcessMode = ProcessModeEnum.Disabled;
        if (_system is not null) _system.ProcessMode = ProcessModeEnum.Disabled;
    }

    /// <summary>
    /// Queues the tabs and the journal to be drawn again.
    /// </summary>
    public void Redraw()
    {
        _view?.QueueRedraw();
        _system?.QueueRedraw();
        _world?.QueueRedraw();
        _journal.QueueRedraw();
    }

    /// <summary>
    /// Entries may be null until Bind has run, so Activate and Place are only reached after it. A
    /// tab's place comes from its enum value, not from its place in this array.
    /// </summary>
    private (Control View, PauseTab Tab)[] Tabs => [(_system, PauseTab.System), (_view, PauseTab.Party), (_world, PauseTab.World)];

    /// <summary>
    /// Tells each tab's view whether its tab is the one shown.
    /// </summary>
    private void Activate()
    {
        foreach (var (view, tab) in Tabs)
            ((IPauseTab)view).Activate(_menu.Tab == tab);
    }

    /// <summary>
    /// Puts the dark and the menus where this frame of the scroll has them, and slides each
    /// to the tab being shown.
    /// </summary>
    private void ShowScroll()
    {
        var scroll = _menu.Scroll;

        // Tint 255 gives no darkness and 0 gives full black; Tint 51 gives alpha 0.8.
        _darkness.Color = new Color(0, 0, 0, 1 - scroll.Tint / 255f);

        // The journal fades the menus out as it comes in. Alpha 1 with the journal a quarter shown
        // gives 0.75.
        var shown = scroll.Alpha * (1 - _journal.Shown);
        _tabs.Visible = scroll.ShowsMenu && shown > 0;
        _tabs.Modulate = new Color(1, 1, 1, shown);

        if (_scrollView is not null)
        {
            // The scroll shows and fades with the menus.
            _scrollView.Visible = scroll.ShowsMenu && shown > 0;
            _scrollView.Alpha = shown;
        }

        Place();
    }

    private void Place()
    {
        var size = _screen.Canvas.GetViewportRect().Size;
        var position = _menu.Position;

        // Each view is 320 wide, centred on the screen.
        var origin = ((int)size.X - 320) / 2;

        // The clip names the part of it that is showing, in the scene's columns; a side at the
        // scene's own edge is left open.
        var (left, right) = _menu.Scroll.Clip is (var l, var r)
            ? (l <= 0 ? float.NegativeInfinity : origin + l, r >= 320 ? float.PositiveInfinity : origin + r)
            : (float.NegativeInfinity, float.PositiveInfinity);

        if (_scrollView is { } scene)
        {
            scene.X = position <= 1
                ? Mathf.Lerp(PauseScroll.TabX[0], PauseScroll.TabX[1], position)
                : Mathf.Lerp(PauseScroll.TabX[1], PauseScroll.TabX[2], position - 1);

            var (sceneLeft, sceneRight) = scene.Arrange();

            // The clip is narrowed to where it overlaps the scene's own span.
            left = Math.Max(left, Mathf.Round(sceneLeft));
            right = Math.Min(right, Mathf.Round(sceneRight));
        }

        // The clip is kept on the screen.
        left = Math.Clamp(left, 0, size.X);
        right = Math.Clamp(right, 0, size.X);

        // The tabs are clipped to this.
        _tabs.Position = new Vector2(left, 0);
        // After clamping, right can still be below left, so the width is floored at zero.
        _tabs.Size = new Vector2(Math.Max(right - left, 0), size.Y);

        foreach (var (view, tab) in Tabs)
        {
            // This is in pixels from the tab being shown. A tab with value 2 at position 1.25 sits
            // at 240.
            var offset = ((int)tab - position) * 320f;
            // Views are children of _tabs, which starts at left, so subtracting left keeps each
            // view in screen columns.
            view.Position = new Vector2(Mathf.Round(offset) - left, 0);
            view.Size = size;

            // A tab shows while any of it is on the screen, unless the tabs are locked to the
            // party or it lies past the last tab open; the further a tab is from the one shown,
            // the heavier its veil.
            view.Visible = System.Math.Abs(offset) < (size.X + 320) / 2
                && (!_menu.TabsLocked || tab == PauseTab.Party)
                && !(tab > _menu.LastTab);
            ((IPauseTab)view).Veil = System.Math.Min(1, System.Math.Abs((int)tab - position)) * NeighbourVeil;
        }
    }
}
