using DRADALIA.Core.Combat;
using DRADALIA.Core.Physics;
using DRADALIA.Plugins;
using DRADALIA.Views;
using System.Numerics;

namespace DRADALIA.Game;

/// <summary>The aiming cylinder on the floor while a spell's target is being
/// picked, sized to the aim's radius and scrolled every frame it is drawn.</summary>
public partial class AimMarkerView : Godot.Node3D
{
  public static readonly RecordId Scene = RecordId.Hex("scene", 0x797);
  /// <summary>
  /// 64 out of 255, about a quarter opaque.
  /// </summary>
  public const byte Alpha = 64;
  readonly Godot.Node3D? _cylinder;
  readonly Level _level;
  readonly ScrollingScene? _scrolling;
  float _floor;

  public AimMarkerView(Models models)
  {
    Name = "Aim";
    _cylinder = models.Instantiate(Scene);
    if (_cylinder != null)
    {
      AddChild(_cylinder);
      _level = new Level(_cylinder, null);
      _scrolling = models.Scrolls.Attach(Scene, _cylinder);
    }
    Visible = false;
  }

  public void Sync(Battle battle)
  {
    // Hidden while nothing is being aimed, or when the scene gave no model.
    if (battle.Aim is not { } aim || _cylinder == null)
    {
      Visible = false;
      return;
    }

    // Its reach, centred at a height, swept down to the floor; the previous
    // frame's floor stands if the sweep fails
    var point = battle.Origin + new Vector3(aim.Centre.X, 0, aim.Centre.Y);
    var end = default(Vector3);
    var normal = default(Vector3);
    // A radius-1 sphere swept from 50 above the battle origin to 10 below it.
    if (SpherePhysics.Sweep(battle.World, point with { Y = battle.Origin.Y + 50 },
      point with { Y = battle.Origin.Y - 10 }, 1, false, out end, out normal))
      _floor = end.Y;
    var at = point;
    at.Y = _floor;
    Position = Vectors.ToGodot(at);
    // Reaches 0.2 past the aim's radius on both floor axes, at height 2.
    Scale = new Godot.Vector3(aim.Radius + 0.2f, 2, aim.Radius + 0.2f);
    // Tinted red for a spell, green otherwise, at the fade's brightness
    float b = (int)(0xff * battle.Fade.Brightness) / 255f;
    N64Material.SetSceneTint(_cylinder, aim.Spell ? new Godot.Color(b, 0, 0) : new Godot.Color(0, b, 0));
    _level.Show(Alpha);
    Visible = true;
  }

  /// <summary>
  /// Scrolls only while it is shown.
  /// </summary>
  public void Draw()
  {
    if (Visible)
      _scrolling?.Draw();
  }
}
