using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

// Draws the trek's backdrop page: a sign's or a scroll's picture, its text and its choices, at the page's fade.
public partial class BackdropPageView : Control
{
    private readonly UiImages _images;
    private readonly TextLayout _text;
    private readonly Texture2D? _sheet;
    private BackdropPage? _page;

    public BackdropPageView(PluginSet plugins)
    {
        _images = new UiImages(plugins);
        Name = "Backdrop";
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        var font = plugins.Get<FontRecord>(RecordId.Decimal("font", 0));
        _text = new TextLayout(font);
        _sheet = _images.Get(font.Image);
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
        var picture = _images.Get(style.Picture);
        if (picture != null) DrawTexture(picture, Vector2.Zero, new Color(1, 1, 1, page.Alpha / 255f));
        Print(sheet.Text, style.Text, style.Shadow, page.Alpha);
        for (var i = 0; i < sheet.Choices.Count; i++)
            Print(sheet.Choices[i], i == sheet.Highlight ? page.HighlightNow : style.Text, style.Shadow, page.Alpha);
    }

    // A block in its colour, over its shadow where the style has one.
    private void Print(TextBlock block, Rgba color, TextShadow? shadow, int alpha)
    {
        if (shadow is (var under, var x, var y))
            Print(new TextBlock(block.Text, block.X + x, block.Y + y,
                new ScreenRect(block.Bounds.Left + x, block.Bounds.Top + y, block.Bounds.Right + x, block.Bounds.Bottom + y)), under, null, alpha);
        if (_sheet == null) return;
        var printed = _text.Print(block.Text, block.X, block.Y, block.Bounds, color with { A = (byte)(color.A * alpha / 255) });
        foreach (var g in printed.Glyphs)
            DrawTextureRectRegion(_sheet, new Rect2(g.X, g.Y, g.Width, g.Height),
                new Rect2(g.SourceX, g.SourceY, g.Width, g.Height), UiPainter.Color8(g.Color));
    }
}
