/*
 * Holds the SkyDirector and image lookups used by sky views, and each frame pushes near, far and
 * radius planes to N64Material so sky materials follow the director and draw-distance settings.
 */
using System.Numerics;
using Godot;
using DRADALIA.Core.Scenes;
using DRADALIA.Core.Sky;
using DRADALIA.Plugins;
using DRADALIA.Views;
using Vector2 = System.Numerics.Vector2;

namespace DRADALIA.Game;

public partial class SkyView : Node
{
    public const float Near = 1f;
    public const float Far = 180f;

    private readonly PluginSet _plugins;
    private readonly UiImages _images;

    public SkyView(PluginSet plugins, SkyDirector sky)
    {
        _plugins = plugins;
        _images = new UiImages(plugins);
        Sky = sky;
        Name = "Sky";
    }

    public SkyDirector Sky { get; }

    public bool Radial { get; set; }

    public bool Further { get; set; }

    /// <summary>
    /// Radius is 0 unless Radial is on outside a cut scene; then Further may widen the planes by
    /// fog time through DrawDistance, and the radius equals the far plane.
    /// </summary>
    public (float Near, float Far, float Radius) Frame
    {
        get
        {
            (float near, float far) = Sky.Planes;
            if (!Radial || Sky.CutScene)
            {
                return (near, far, 0f);
            }
            if (Further)
            {
                (near, far) = DrawDistance.Planes((near, far), Sky.FogTime);
            }
            return (near, far, far);
        }
    }

    /// <summary>
    /// With a radius, the camera reaches twice it, so radius 90 gives 180; otherwise it uses the
    /// fixed Far of 180.
    /// </summary>
    public float CameraFar => Frame.Radius is > 0f and var radius ? radius * 2f : Far;

    public override void _Process(double delta)
    {
        Push();
    }

    public void Push()
    {
        (var frameNear, var frameFar, var frameRadius) = Frame;
        N64Material.SetSky(Sky, frameNear, frameFar, frameRadius);
    }

    public Texture2D? Image(RecordId image) => _images.Get(image);

    public Vector2 ImageSize(RecordId image)
    {
        (var width, var height) = _plugins.ImageSize(image);
        return new Vector2(width, height);
    }
}
