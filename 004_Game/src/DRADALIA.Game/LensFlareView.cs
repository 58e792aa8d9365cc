using System.Collections.Generic;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Sky;

namespace DRADALIA.Game;

/// <summary>
/// The sky's lens flare, drawn on a canvas layer over the 3D view.
/// </summary>
public partial class LensFlareView : Control
{
    private readonly SkyView _sky;
    private readonly List<SkySprite> _sprites = [];
    public LensFlareView(SkyView sky)
    {
        _sky = sky;
        Name = "Lens flare";
        // The flare never takes the mouse.
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }
    /// <summary>The flare on its own CanvasLayer, for any scene.</summary>
    public static CanvasLayer Create(SkyView sky)
    {
        var layer = new CanvasLayer { Name = "Lens flare", Layer = 0 };
        layer.AddChild(new LensFlareView(sky));

        return layer;
    }
    public override void _Process(double delta)
    {
        // Godot calls _Draw only after a redraw is queued, so queuing one every frame keeps the
        // flare following the sky.
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (!_sky.Sky.State.Drawn)
            return;

        // The list is reused every frame, and clearing it drops the previous frame's sprites.
        _sprites.Clear();
        _sky.Sky.Flare.Draw(_sprites, _sky.Sky.Objects.SunMiddle, _sky.Sky.Colors.Tint.X, new ImageSize(_sky.ImageSize));
        SkyBackdropView.DrawSprites(this, _sky, _sprites);
    }
}
