/*
 * Keeps one camera-facing quad for each flying damage number. The constructor loads the ten digit
 * textures once, flipped vertically and converted to RGBA8. Show builds a 64 by 16 image from
 * those digits and wraps it in an unshaded, alpha-blended material. Sync, run every frame with the
 * eye position, moves, resizes and recolours each quad, and Remove frees it. A number shown twice
 * keeps its first sprite.
 */
using Godot;
using DRADALIA.Core.Combat;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using System;
using System.Collections.Generic;

namespace DRADALIA.Game;

/// <summary>The floating damage numbers: <see cref="CombatNumbers"/> draws each
/// one's sprites, this puts them in the air, one per number, billboarded.</summary>
public partial class CombatNumbersView : Node3D
{
  /// <summary>
  /// Indexed by digit value. An entry stays null when its texture is missing or fails to load, and
  /// that digit is then left blank in every number.
  /// </summary>
  readonly Image?[] _digits = new Image?[10];
  readonly Dictionary<CombatNumber, (MeshInstance3D Sprite, StandardMaterial3D Material)> _shown = [];

  public CombatNumbersView(PluginSet plugins)
  {
    Name = "Numbers";
    for (int d = 0; d < 10; d++)
    {
      var id = RecordId.Hex("texture", CombatNumbers.DigitTextures[d]);
      if (plugins.FindAsset(id, "png") is not { } path || Png.Load(path) is not { } image)
        continue;
      image.FlipY();
      image.Convert(Image.Format.Rgba8);
      _digits[d] = image;
    }
  }

  /// <summary>Shows a number that's just started flying.</summary>
  public void Show(CombatNumber number) => _shown.TryAdd(number, Make(number));

  /// <summary>Takes a number's picture down once it's landed.</summary>
  public void Remove(CombatNumber number)
  {
    if (!_shown.Remove(number, out var drawn))
      return;
    drawn.Sprite.QueueFree();
  }

  /// <summary>Each frame, from the camera: every number where it is now, sized
  /// and coloured.</summary>
  public void Sync(System.Numerics.Vector3 eye)
  {
    foreach ((CombatNumber number, (MeshInstance3D sprite, StandardMaterial3D material)) in _shown)
    {
      (float y, float width, float height) = number.Place(number.Scale(eye));
      sprite.Position = Vectors.ToGodot(new System.Numerics.Vector3(number.At.X, y, number.At.Z));
      ((QuadMesh)sprite.Mesh!).Size = new Godot.Vector2(Math.Max(width, 0.01f), Math.Max(height, 0.01f));
      Rgba color = number.Color;
      material.AlbedoColor = Godot.Color.Color8(color.R, color.G, color.B, color.A);
    }
  }

  (MeshInstance3D, StandardMaterial3D) Make(CombatNumber number)
  {
    var image = Image.CreateEmpty(64, 16, false, Image.Format.Rgba8);
    (int x, string? digits) = (32 - 8 * number.Digits.Length, number.Digits);
    for (int i = 0; i < digits.Length; i++)
      if (_digits[digits[i] - '0'] is { } d)
        image.BlitRect(d, new Rect2I(0, 0, 16, 16), new Vector2I(x + 16 * i, 0));
    // Billboard mode turns the quad to face the camera, so Sync only needs to set position and
    // size. RenderPriority 10 sorts these quads after default-priority transparent materials.
    var material = new StandardMaterial3D
    {
      AlbedoTexture = ImageTexture.CreateFromImage(image),
      ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
      Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
      BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
      TextureFilter = BaseMaterial3D.TextureFilterEnum.Linear,
      TextureRepeat = false,
      RenderPriority = 10,
    };
    var sprite = new MeshInstance3D { Mesh = new QuadMesh(), MaterialOverride = material };
    AddChild(sprite);
    return (sprite, material);
  }
}
