/*
 * Shows one missile scene at a time. Launch clears any previous one, instantiates the flight's
 * scene and places it at once, Sync copies the flight into the transform each frame, and Land
 * frees it. If the scene fails to instantiate, Sync does nothing until the next Launch.
 */
using Godot;
using DRADALIA.Core.Combat;
using DRADALIA.Views;

namespace DRADALIA.Game;

/// <summary>The caster's missile in the air: its scene placed, rotated and
/// scaled from the flight every frame.</summary>
public partial class MissileView : Node3D
{
  readonly Models _models;
  MissileFlight? _flight;
  Node3D? _scene;

  public MissileView(Models models)
  {
    _models = models;
    Name = "Missile";
  }

  public void Launch(MissileFlight flight)
  {
    Land();
    _flight = flight;
    _scene = _models.Instantiate(flight.Scene);
    if (_scene == null)
      return;
    AddChild(_scene);
    Sync();
  }

  public void Land()
  {
    _scene?.QueueFree();
    _scene = null;
    _flight = null;
  }

  public void Sync()
  {
    if (_scene == null || _flight is not { } flight)
      return;
    var m = flight.Rotation;
    // Each row of the System.Numerics matrix becomes one column of the Godot basis, matching the
    // two libraries' row-vector and column-vector conventions.
    _scene.Transform = new Transform3D(
      new Basis(new Godot.Vector3(m.M11, m.M12, m.M13), new Godot.Vector3(m.M21, m.M22, m.M23), new Godot.Vector3(m.M31, m.M32, m.M33))
        .Scaled(Godot.Vector3.One * flight.Scale),
      Vectors.ToGodot(flight.Drawn));
  }
}
