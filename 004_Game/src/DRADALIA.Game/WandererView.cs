/*
 * Shows a wanderer's body as a BodyView named after its party index, and on each Draw fades it,
 * switches its emitters and places its shadow from the aim and distance.
 */
using Godot;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Trek;
using DRADALIA.Plugins;
using DRADALIA.Views;

namespace DRADALIA.Game;

public partial class WandererView : BodyView
{
    public WandererView(Wanderer wanderer, PluginSet plugins, Models models, Texture2D shadow,
        ChunkBuilder? builder = null)
        : base($"Wanderer {wanderer.Party.Index}",
               wanderer.Body, wanderer.Look, plugins, models, shadow, builder)
    {
        Wanderer = wanderer;
        Sync();
    }

    /// <summary>
    /// Leaves Wanderer null, so Draw needs the other constructor.
    /// </summary>
    public WandererView()
    {
        Wanderer = null;
    }

    public Wanderer? Wanderer { get; }

    public void Draw(CollisionWorld world, System.Numerics.Vector3 aim,
        System.Numerics.Vector3 ownAim, float distance)
    {
        float fade = Fade(aim, false, distance, 255).Item2;
        // Emitters start only while the fade is at most the larger of distance and 30; at distance
        // 10 the limit is 30.
        StartsEmitters(fade <= System.MathF.Max(distance, 30f));
        var own = BodyShadow.OwnDistance(Body.Sphere.Position, Wanderer!.Map.Origin, ownAim);
        PlaceShadow(world, BodyShadow.DrawAlpha(distance, fade, false, 255, own));
    }
}
