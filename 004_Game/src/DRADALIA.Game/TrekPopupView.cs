using System.Linq;
using Godot;
using DRADALIA.Core.MapObjects;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// Draws the open trek popup: a message, a damage box or a choice prompt.
public partial class TrekPopupView : Control
{
    /// <summary>
    /// The painter is built once here and reused for every redraw.
    /// </summary>
    readonly UiPainter _ui;

    public TrekPopupView(PluginSet plugins)
    {
        _ui = new UiPainter(plugins);
        Name = "Trek popup";
        // The view fills the whole screen but ignores the mouse, so clicks reach the controls
        // beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _Notification(int what)
    {
        // Every layout below is worked out from Size, so a resize has to redraw it.
        if (what == NotificationResized)
            QueueRedraw();
    }

    /// The open overlay, or null.
    public TrekPopup? Popup
    {
        get => _popup;
        set
        {
            _popup = value;
            QueueRedraw();
        }
    }

    TrekPopup? _popup;

    /// Advances an open choice popup and redraws it.
    public void Step()
    {
        // Only a choice popup has anything to advance. A message or damage popup ignores the call.
        if (_popup is not { Kind: TrekPopupKind.Choice }) return;
        _popup.Step();
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_popup is null) return;
        var screen = (Vector2I)Size;
        switch (_popup.Kind)
        {
            case TrekPopupKind.Message:
                _ui.Message(this, screen, _popup.Body);
                break;
            case TrekPopupKind.Damage:
                Damage(screen, _popup);
                break;
            case TrekPopupKind.Choice:
                Choice(screen, _popup);
                break;
        }
    }

    /// A damage message box, sized to its widest line and its line count.
    void Damage(Vector2I screen, TrekPopup popup)
    {
        var lines = popup.Text.Split('\n');
        var main = _ui.Main;
        // Split always yields at least one line, so Max and lines[0] are safe on empty text. The
        // width is the widest line plus 16.
        int width = lines.Max(main.Width) + 16;
        int height = (main.Layout.Height(lines[0], 0, width) + 2) * lines.Length;
        _ui.MessageBox(this, screen, popup.Text, width, height, popup.Color);
    }

    /// A choice prompt with its highlighted answer.
    void Choice(Vector2I screen, TrekPopup popup)
    {
        _ui.Choice(this, screen, popup.Question, popup.Highlight);
    }
}
