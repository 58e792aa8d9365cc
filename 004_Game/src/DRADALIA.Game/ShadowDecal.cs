/*
 * Draws a BodyShadow as a Godot decal. Place asks the shadow to settle against the collision
 * world, then Sync copies its size, orientation and alpha onto the decal. Meshes tagged with
 * MarkBody go on layer bit 2, which the constructor removes from the cull mask, so the decal does
 * not paint on the body that casts it.
 */
using System.Numerics;
using Godot;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Views;
using G = Godot.Vector3;

namespace DRADALIA.Game;

public partial class ShadowDecal : Decal
{
    public const int BodyLayer = 2;
    private const float Depth = 0.75f;
    private const float EndFade = 0.5f;

    public BodyShadow Shadow { get; }

    public ShadowDecal(Texture2D texture)
    {
        Shadow = new BodyShadow();
        Name = "Shadow";
        TextureAlbedo = texture;
        UpperFade = LowerFade = EndFade;
        CullMask &= ~(uint)BodyLayer;
        Visible = false;
    }

    public ShadowDecal() : this(new PlaceholderTexture2D())
    {
    }

    public void Sync()
    {
        // Records whether the decal was hidden, so a newly shown shadow snaps into place instead
        // of interpolating from a stale transform.
        var first = !Visible;
        Visible = Shadow.Size > 0.0f;
        if (!Visible)
        {
            return;
        }

        var (tangent, axis) = Shadow.Axes();
        // The shadow normal becomes the basis Y column, the axis along which Godot decals project;
        // tangent and axis span the ground plane.
        GlobalTransform = new Transform3D(
            new Basis(tangent.ToGodot(), Shadow.Normal.ToGodot(), axis.ToGodot()),
            Shadow.Position.ToGodot());
        if (first)
        {
            ResetPhysicsInterpolation();
        }

        var diameter = Shadow.HalfWidth * 2.0f;
        // The box height is Depth*2 = 1.5, reaching 0.75 above and below the shadow position.
        Size = new G(diameter, Depth * 2.0f, diameter);
        // The byte alpha maps to 0–1, so 255 becomes fully dark and 128 about half.
        Modulate = new Color(0.0f, 0.0f, 0.0f, Shadow.Alpha / 255.0f);
    }

    public void Place(CollisionWorld world, CollisionSphere sphere, byte? alpha)
    {
        // A null alpha leaves the shadow unplaced; Sync still runs, and then the decal is forced
        // hidden.
        if (alpha is { } opaque)
        {
            Shadow.Place(world, sphere.Position, sphere.Radius, opaque);
        }

        Sync();
        Visible &= alpha != null;
    }

    /// <summary>
    /// Walks the whole subtree and sets Layers on every VisualInstance3D to BodyLayer alone,
    /// replacing any layers it had.
    /// </summary>
    public static void MarkBody(Node node)
    {
        if (node is VisualInstance3D visual)
        {
            visual.Layers = BodyLayer;
        }

        foreach (var child in node.GetChildren())
        {
            MarkBody(child);
        }
    }
}
