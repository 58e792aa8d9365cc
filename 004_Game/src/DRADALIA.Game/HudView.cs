/*
 * Draws the trek HUD as a full-window overlay that ignores the mouse, on each redraw passing the
 * camera's horizontal heading and the view size to the trek's HUD and painting the sprites it
 * returns.
 */
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Core.Trek;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Game;

public partial class HudView : Control
{
  public DRADALIA.Core.Trek.TrekLoop? Trek { get; set; }
  public bool Outdoors { get; set; }

  private readonly UiPainter _ui;

  public HudView(PluginSet plugins)
  {
    _ui = new UiPainter(plugins);
    Name = "HUD";
    MouseFilter = MouseFilterEnum.Ignore;
    SetAnchorsPreset(LayoutPreset.FullRect);
  }

  public override void _Draw()
  {
    TrekLoop? trek = Trek;
    if (trek is null || !(trek.HudShown || trek.Conversation is { ShowsBackdrop: true })) return;
    var look = trek.Camera.Look;
    var heading = new System.Numerics.Vector2(look.X, look.Z);
    // Looking straight up or down leaves no horizontal part, so the heading falls back to (0, -1)
    // instead of normalizing a near-zero vector.
    heading = heading.LengthSquared() < 1e-6f ? new System.Numerics.Vector2(0, -1) : System.Numerics.Vector2.Normalize(heading);
    var p = (Vector2I)Size;
    foreach (var sprite in trek.Hud.Draw(trek.Game, Outdoors, heading, 1, p.X, p.Y)) _ui.Sprite(this, sprite);
  }
}
