using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

// Draws the trek's backdrop page: a sign's or a scroll's picture, its text and its choices, at the page's fade.
public partial class BackdropPageView : Control
{
    private readonly UiPainter _ui;
    private BackdropPage? _page;

    public BackdropPageView(PluginSet plugins)
    {
        _ui = new UiPainter(plugins);
        Name = "Backdrop";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    // The page up, or null; setting it redraws.
    public BackdropPage? Page
    {
        get => _page;
        set
        {
            _page = value;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (_page is not { Layout: { } sheet } page) return;
        var style = sheet.Style;
        _ui.Opacity = page.Alpha / 255f;
        _ui.Image(this, style.Picture);
        Print(sheet.Text, style.Text, style.Shadow);
        for (var i = 0; i < sheet.Choices.Count; i++)
            Print(sheet.Choices[i], i == sheet.Highlight ? page.HighlightNow : style.Text, style.Shadow);
    }

    // A block in its colour, over its shadow where the style has one.
    private void Print(TextBlock block, Rgba color, TextShadow? shadow)
    {
        if (shadow is (var under, var x, var y))
            _ui.Text(this, _ui.Main, block.Text, block.X + x, block.Y + y,
                new ScreenRect(block.Bounds.Left + x, block.Bounds.Top + y, block.Bounds.Right + x, block.Bounds.Bottom + y), under);
        _ui.Text(this, _ui.Main, block.Text, block.X, block.Y, block.Bounds, color);
    }
}
