using System;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Views;

// The tab's layers, drawn in order over its own page: the list (clipped to its panel),
// the crafting list, the window over the tab, the details pane, and the overlay.
public partial class PartyTabView
{
    public PartyTabView(PluginSet plugins, IPartyWindow window)
    {
        _ui = new UiPainter(plugins);
        _window = window;
        Name = "Party tab";
        MouseFilter = MouseFilterEnum.Pass;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // The list layer sits inside a control that clips to the list panel's size, so rows
        // scrolled past the panel are cut off there rather than drawn over the page.
        _listClip = new Control { Name = "List clip", ClipContents = true, MouseFilter = MouseFilterEnum.Ignore, Size = ListClip.Size };
        _listLayer = Layer("List", DrawLists);
        // The negative offset cancels the clip's own position, so the list draws in frame
        // coordinates: a row at frame point P lands at _origin + P on screen.
        _listLayer.Position = -ListClip.Position;
        _listClip.AddChild(_listLayer);
        AddChild(_listClip);
        AddChild(_craftingLayer = Layer("Crafting", DrawCrafting));
        AddChild(_windowLayer = Layer("Window", DrawWindow));
        AddChild(_detailsLayer = Layer("Details", DrawDetails));
        AddChild(_overlay = Layer("Overlay", DrawOverlay));
    }

    private static Control Layer(string name, Action draw)
    {
        var layer = new Control { Name = name, MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(FrameWidth, FrameHeight) };
        layer.Draw += draw;
        return layer;
    }

    /// <summary>The tab's own page, the game's 320x240 screen centred: the background, the portraits, the health
    /// header and the silhouette; then every layer is drawn again over it.</summary>
    public override void _Draw()
    {
        // Centres the 320x240 frame in the tab. A 640x480 tab gives an origin of (160, 120). A tab
        // smaller than the frame gives a negative origin.
        _origin = ((Vector2I)Size - new Vector2I(FrameWidth, FrameHeight)) / 2;
        _listClip.Position = _origin + ListClip.Position;
        foreach (var layer in new[] { _craftingLayer, _windowLayer, _detailsLayer, _overlay })
            layer.Size = Size;
        _listLayer.Size = Size;
        // The layers are separate nodes, so their Draw callbacks need their own redraw requests
        // each time the page is drawn.
        foreach (var layer in new[] { _listLayer, _craftingLayer, _windowLayer, _detailsLayer, _overlay })
            layer.QueueRedraw();
        // The layers are still resized and queued when no menu is shown; only the page itself is
        // skipped.
        if (Menu.Shown is null) return;
        _canvas = this;
        DrawSetTransform(_origin);
        _ui.Image(this, MenuImages.PartyTab, 0, 0);
        Portraits(PortraitPiece.Position);
        Health(HealthPiece.Position);
        Silhouette(SilhouettePiece.Position);
        if (OwnTab) _ui.Image(this, MenuImages.SliderBoth, SliderAt.X, SliderAt.Y, color: PartyMenu.TextColor);
        // Resets the transform so nothing drawn after this in the same pass inherits the frame
        // offset.
        DrawSetTransform(Vector2.Zero);
    }

    /// <summary>The health bar and the numbers under it, the old member's fading out while the new one's fade in.</summary>
    private void Health(Vector2I at)
    {
        float change = Menu.NumbersChange;
        // While the member changes, the old numbers and the new ones are drawn in two passes. The
        // text takes its alpha from the bar's colour, so the numbers fade together with their bar.
        foreach (var (numbers, color) in Menu.PreviousNumbers is { } was
            ? new[] { (was, FadingOut(White, change)), (Menu.Numbers, FadingIn(White, change)) }
            : new[] { (Menu.Numbers, White) })
        {
            Vector2I bar = at + HealthBarAt;
            _ui.ImageTo(this, MenuImages.HealthBar, bar.X, bar.Y, HealthBarSize, bar.X + numbers.Bar(HealthBarSize.X), color);
            Rgba text = PartyMenu.TextColor with { A = color.A };
            Number(_ui.Slim, numbers.Hp, at + HpAt, text);
            Number(_ui.Slim, numbers.MaxHp, at + MaxHpAt, text);
            Number(_ui.Slim, numbers.Level, at + LevelAt, text);
        }
        // Gold is drawn once, outside the fade, since it belongs to the party rather than to the
        // member.
        Number(_ui.Slim, Menu.Party.Gold, at + GoldAt);
    }
}
