using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Views;

/// <summary>A scene's camera-facing cards: the facing node over each, turned to the eye.</summary>
public static class Billboards
{
    /// <summary>Every facing node under <paramref name="root"/>.</summary>
    public static List<Node3D> Facings(Node root) =>
        Nodes.FindAll<Node3D>(root).Where(n => SceneNames.IsFacing(n.Name.ToString())).ToList();

    /// <summary>
    /// Stands each facing on its billboard node with its card towards <paramref name="eye"/>, at
    /// <paramref name="scale"/>, or at the billboard node's own scale when none is given.
    /// </summary>
    public static void Face(IEnumerable<Node3D> facings, Vector3 eye, Vector3? scale = null)
    {
        foreach (var facing in facings)
        {
            // A facing whose parent isn't a Node3D stands on its own transform instead.
            var at = facing.GetParent() is Node3D billboard ? billboard.GlobalTransform : facing.GlobalTransform;
            var look = eye - at.Origin;
            // An eye at the card's own origin gives no direction to look along, so that card keeps
            // its last transform.
            if (look.IsZeroApprox()) continue;
            // When the look is nearly straight up or down, Up is almost parallel to it and the
            // basis degenerates, so Right is used as the up hint instead.
            var up = Mathf.Abs(look.Normalized().Y) > 0.99f ? Vector3.Right : Vector3.Up;
            // LookingAt gives a unit basis, so the scale is multiplied back in. Without it, every
            // card would be drawn at size 1.
            facing.GlobalTransform = new Transform3D(
                Basis.LookingAt(look, up, useModelFront: true) * Basis.FromScale(scale ?? at.Basis.Scale), at.Origin);
        }
    }
}
