using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>A window panel's shared skeleton; a subclass fills the bar before
/// <see cref="Finish"/>.</summary>
public abstract partial class MenuWindowPanel : VBoxContainer
{
    /// <summary>The cross-tab options (zoom, the rest filter, the width, the height).</summary>
    private UiScreenOptions? _options;
    private readonly UiScreen _screen = new()
    {
        CustomMinimumSize = new Vector2(320, 240), Backdrop = new Color(0.22f, 0.25f, 0.30f),
        ForwardsMouse = true,
    };
    private readonly HFlowContainer _bar = new();
    protected PartyTabView View { get; }
    protected CheckBox? DetailsBox { get; private set; }
    private readonly Label _state = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly Dictionary<string, System.Action> _presses = new();

    protected MenuWindowPanel(PluginSet plugins, IPartyWindow window)
    {
        AddThemeConstantOverride("separation", 6);
        View = new PartyTabView(plugins, window);
        // The view goes on the screen's canvas, not into this container; Finish adds the screen.
        _screen.Canvas.AddChild(View);
    }

    /// <summary>One text line, top across.</summary>
    protected void Describe(string text) => AddChild(new Label
    {
        Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
    });

    /// <summary>A button on the bar; the view redraws after its action. The flow
    /// container lays the buttons out.</summary>
    protected Button AddButton(string text, string tooltip, System.Action act)
    {
        var button = new Button { Text = text, TooltipText = tooltip };
        // The redraw follows the action, so the view shows what the action changed.
        button.Pressed += () => { act(); View.QueueRedraw(); };
        _bar.AddChild(button);
        return button;
    }

    /// <summary>Presses a menu action on the window; the view redraws after.</summary>
    protected void Press(MenuAction action)
    {
        View.Window.Press(action);
        View.QueueRedraw();
    }

    /// <summary>The details pane's toggle; its button state follows the view's after
    /// each press.</summary>
    protected void AddDetails(string tooltip)
    {
        var box = DetailsBox = new CheckBox { Text = "Details (C-down)", TooltipText = tooltip };
        box.Toggled += on =>
        {
            Press(on ? MenuAction.Details : MenuAction.DetailsRelease);
            // The box is set to whatever the view reports, without raising Toggled again; raising
            // it would press a second time.
            box.SetPressedNoSignal(View.DetailsOpen);
        };
        _bar.AddChild(box);
    }

    /// <summary>The details button's click — the same toggle as its Toggled
    /// signal, for the headless --press.</summary>
    protected void ToggleDetails() => DetailsBox!.ButtonPressed = !DetailsBox.ButtonPressed;

    /// <summary>Registers the names --press takes, each with its action.</summary>
    protected void Presses(params (string, System.Action)[] presses)
    {
        // A name registered twice keeps the later action.
        foreach (var (name, act) in presses) _presses[name] = act;
    }

    /// <summary>Close the skeleton: the bar, then the screen options, then the screen,
    /// and a state label only when the panel closes.</summary>
    protected void Finish(string shape, bool closes)
    {
        _bar.AddThemeConstantOverride("h_separation", 6);
        AddChild(_bar);
        // _options exists only from here on; SetScreen before Finish does nothing.
        AddChild(_options = new UiScreenOptions(_screen, shape));
        AddChild(_screen);
        if (closes) AddChild(_state);
    }

    /// <summary>A close writes its final state and disables the bar's buttons.</summary>
    protected void Leave(string text)
    {
        _state.Text = text;
        // This includes the details box, which is a BaseButton too.
        foreach (var button in _bar.GetChildren().OfType<BaseButton>())
            button.Disabled = true;
    }

    /// <summary>The options panel moving the window — the cross-tab ones (zoom, the rest
    /// filter, the width, the height).</summary>
    public void SetScreen(int? zoom, UiFilter? filter, bool? wide, int? lines)
        => _options?.Set(zoom, filter, wide, lines);


    /// <summary>Headless replay by registered name, trimmed and lowercased; an unknown
    /// name prints an error.</summary>
    public void Press(IEnumerable<string> buttons)
    {
        foreach (var button in buttons)
        {
            // The lookup uses the trimmed, lowercased name, so only names registered in lowercase
            // can match.
            if (_presses.TryGetValue(button.Trim().ToLowerInvariant(), out var act))
                act();
            else
                GD.PrintErr($"--press: \"{button}\" isn't {Names()}.");
        }
        // There is one redraw after the whole replay, not one per press.
        View.QueueRedraw();
    }

    /// <summary>The registered names as "a", "a or b" or "a, b or c".</summary>
    private string Names()
    {
        var names = _presses.Keys.ToList();
        // ["a"] gives "a", ["a", "b", "c"] gives "a, b or c", and no names give "".
        return names.Count < 2 ? string.Concat(names)
            : string.Join(", ", names.Slice(0, names.Count - 1)) + " or " + names[^1];
    }
}
