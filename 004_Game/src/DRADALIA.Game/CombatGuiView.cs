/*
 * Paints the battle's 2D overlay whenever Godot calls _Draw. It asks the battle's Gui for a whole
 * CombatScreen laid out for the control's current size, then draws it through a UiPainter. The
 * draw order sets what covers what: log box first, then the radar, frames, portraits and HP bars,
 * with the command menu and aura message on top. The menu is laid out in a 320 by 240 area centred
 * on the screen, and rows outside its clip rectangle are skipped. Nothing is drawn while Battle is
 * null.
 */
using DRADALIA.Core;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using Vector2I = Godot.Vector2I;

namespace DRADALIA.Game;

/// <summary>The 2D screen holding the top status bar and log box.</summary>
public partial class CombatGuiView : Godot.Control
{
  readonly PluginSet _plugins;
  readonly UiPainter _ui;

  /// <summary>Which screen corner the radar sits in.</summary>
  public RadarAnchor Radar { get; set; } = RadarAnchor.Corner;

  public CombatGuiView(PluginSet plugins)
  {
    _plugins = plugins;
    _ui = new UiPainter(plugins);
    Name = "Battle screen";
    MouseFilter = MouseFilterEnum.Ignore;
    SetAnchorsPreset(LayoutPreset.FullRect);
  }

  /// <summary>The battle to draw this frame.</summary>
  public Battle? Battle { get; set; }

  public override void _Draw()
  {
    if (Battle is not { } b)
      return;
    var screen = (Vector2I)Size;
    // Portrait is passed as a lookup, so the layout can turn each entity's record id into its
    // portrait image id from the plugins.
    CombatScreen view = b.Gui.Draw(b, Portrait, Radar, screen.X, screen.Y);

    CombatLogBoxLayout log = view.Log;
    _ui.Images.DrawPanel(this, log.Panel);
    _ui.Image(this, CombatLogBox.Border, log.BorderX, log.BorderY);
    if (log.Portrait is { } portrait)
      _ui.Image(this, portrait, log.PortraitX, log.PortraitY);
    _ui.Text(this, _ui.Main, log.Text.Text, log.Text.X, log.Text.Y, log.Text.Bounds, CombatLogBox.TextColor);

    _ui.Sprite(this, view.RadarRing);
    Fill(view.RadarDots);
    foreach (HudSprite sprite in view.Frames)
      _ui.Sprite(this, sprite);
    foreach (HudSprite sprite in view.Portraits)
      _ui.Sprite(this, sprite);
    Fill(view.HpBars);

    if (b.Menu is { } menu)
      DrawMenu(menu, screen);

    if (b.Aura is { } aura)
      DrawAura(aura, screen);
  }

  void DrawMenu(CombatMenu menu, Vector2I screen)
  {
    if (menu.Empty is { } message)
    {
      _ui.Message(this, screen, new MenuMessage(message));
      return;
    }
    // These offsets centre the 320 by 240 menu layout; for example, a 640 by 480 screen gives 160
    // and 120.
    int center = (screen.X - 320) / 2;
    int middle = (screen.Y - 240) / 2;
    int textHeight = _ui.Main.Layout.LineHeight();
    // A row's height comes from its icon's pixel height (zero when it has no icon or the texture
    // is not found) and the font's line height. The same list is used for the layout and for
    // culling rows below.
    var heights = menu.Rows.Select(r => menu.RowHeight(IconSize(r.Icon).Y, textHeight)).ToList();
    CombatMenuLayout layout = menu.Layout(heights);
    _ui.Images.DrawPanel(this, PanelAround(Offset(layout.Panel, center, middle)));
    ScreenRect list = Offset(layout.List, center, middle);
    ScreenRect clip = Offset(layout.Clip, center, middle);
    var clipArea = new Godot.Rect2I(clip.Left, clip.Top, clip.Right - clip.Left, clip.Bottom - clip.Top);

    for (int i = 0; i < menu.Rows.Count; i++)
    {
      CombatMenuRow row = menu.Rows[i];
      // A row's screen top is the list's top plus the row's offset in the list, minus the current
      // scroll.
      int top = list.Top + layout.RowTops[i] - layout.Scroll;
      // Rows wholly above or below the clip rectangle are skipped, including a row whose bottom
      // edge only touches clip.Top.
      if (top + heights[i] <= clip.Top || top >= clip.Bottom)
        continue;
      var color = i == menu.Cursor ? menu.CursorColor(row.Color) : row.Color;
      if (row.Icon is { } icon)
        _ui.Image(this, icon, list.Left, top, clip: clipArea);
      int textLeft = list.Left + menu.IconWidth + 5;
      // The text bounds run 40 pixels past the clip's right edge, while clipArea still limits what
      // is painted.
      _ui.Text(this, _ui.Main, row.Text, textLeft, top + menu.TextTop(textHeight),
        new ScreenRect(textLeft, clip.Top, clip.Right + 40, clip.Bottom), color, clipArea);
    }
    // The arrow values are used as the arrows' alpha, so zero hides an arrow.
    if (layout.UpArrow > 0)
      _ui.Image(this, CombatMenu.UpArrow, list.Left - 8, list.Top - 2
        - IconSize(CombatMenu.UpArrow).Y, color: new Rgba(255, 255, 255, (byte)layout.UpArrow));
    if (layout.DownArrow > 0)
      _ui.Image(this, CombatMenu.DownArrow, list.Left - 8, list.Bottom + 2,
        color: new Rgba(255, 255, 255, (byte)layout.DownArrow));
  }

  static ScreenRect Offset(ScreenRect r, int x, int y) =>
    new(r.Left + x, r.Top + y, r.Right + x, r.Bottom + y);

  /// <summary>
  /// The feathered panel around the rectangle is shifted one pixel right and one pixel down.
  /// </summary>
  FeatheredPanel PanelAround(ScreenRect centre)
  {
    FeatheredPanel panel = _ui.Images.Around(centre);
    return panel with { Top = panel.Top + 1, Bottom = panel.Bottom + 1,
      Left = panel.Left + 1, Right = panel.Right + 1 };
  }

  void DrawAura(string aura, Vector2I screen)
  {
    string[] lines = aura.Split('\n');
    // The wrap width is the smaller of 7 pixels per character of the longest line and the font's
    // measured width of the widest line. For example, lines of 10 and 4 characters give min(70,
    // measured width).
    int wrap = Math.Min(7 * lines.Max(l => l.Length), lines.Max(_ui.Main.Width));
    _ui.Message(this, screen, aura, wrap, MenuMessage.Color);
  }

  Vector2I IconSize(RecordId? image) =>
    image is { } r && _ui.Images.Get(r) is { } t ? (Vector2I)t.GetSize() : Vector2I.Zero;

  void Fill(IEnumerable<HudFill> fills)
  {
    foreach (HudFill fill in fills)
      DrawRect(new Godot.Rect2(fill.X, fill.Y, fill.Width, fill.Height), UiPainter.Color8(fill.Color));
  }

  RecordId? Portrait(RecordId entity) => _plugins.TryGet<EntityRecord>(entity)?.Portrait;
}
