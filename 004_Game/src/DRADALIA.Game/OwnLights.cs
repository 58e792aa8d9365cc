using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using DRADALIA.Plugins.Assets;
using DRADALIA.Views;

using Numerics = System.Numerics;

namespace DRADALIA.Game;

/// <summary>
/// <para>
/// Drives a scene's own lights: up to four, handed with the ambient colour to the scene's shaders.
/// </para>
/// <para>
/// The light nodes are switched off: each exists only for where it stands, and its colour is
/// read off the mesh's own light colours, not off the node.
/// </para>
/// </summary>
public sealed class OwnLights
{
    public OwnLights(Node3D scene, SceneExtras extras)
    {
        _scene = scene;

        var colours = extras.LightColors;
        _ambient = extras.Ambient is Numerics.Vector3 ambient ? Rgb(ambient) : Colors.White;

        // The tint that goes over the ambient: the node named after the lights.
        // A scene with no ambient has no tint.
        var first = SceneNames.Transform(1 + colours.Count);
        var billboard = SceneNames.Billboard(1 + colours.Count);

        _ambientTint = extras.Ambient is null ? null : DRADALIA.Views.Nodes.FindAll<Node3D>(scene)
            .FirstOrDefault(n => n.Name == first || n.Name == billboard);

        foreach (var node in DRADALIA.Views.Nodes.FindAll<Light3D>(scene))
        {
            // Every light node is hidden, even one left out of the list below.
            node.Visible = false;

            // A light with no matching colour is dropped.
            if (SceneNames.TryLight(node.Name.ToString(), out var index) && index < colours.Count)
                _lights.Add((node, Rgb(colours[index])));
        }

        // Sorted by ordinal name before the cut, so the four kept are the first four by name.
        _lights.Sort((a, b) => string.CompareOrdinal(a.Light.Name, b.Light.Name));

        if (_lights.Count > 4)
            _lights.RemoveRange(4, _lights.Count - 4);

        N64Material.SetLighting(scene, N64Material.Lighting.Own);
    }

    private readonly Node3D _scene;
    private readonly List<(Light3D Light, Color Colour)> _lights = [];
    private readonly Color _ambient;
    private readonly Node3D _ambientTint;

    /// <summary>
    /// The colour with the node's scale over it, each channel held between zero and one.
    /// </summary>
    private static Color Tinted(Color color, Node3D transform)
    {
        // No tint node leaves the colour as it is.
        if (transform is null) return color;

        var s = transform.Scale;
        // Scale is held to [0, 1] per axis: red 0.8 with scale 0.5 gives 0.4, and scale 2 keeps
        // 0.8.
        return new Color(
            Math.Min(1f, color.R * Math.Clamp(s.X, 0f, 1f)),
            Math.Min(1f, color.G * Math.Clamp(s.Y, 0f, 1f)),
            Math.Min(1f, color.B * Math.Clamp(s.Z, 0f, 1f)),
            1f);
    }

    /// <summary>
    /// Hands the ambient colour and the lights, each with its direction, to the scene's shaders.
    /// </summary>
    public void Apply()
    {
        var spots = new List<(Color Colour, Vector3 Direction)>();

        spots.AddRange(_lights.Select(l => (
            Colour: Tinted(l.Colour, l.Light),
            Direction: l.Light.GlobalBasis.Z)));

        N64Material.SetOwnLights(_scene, Tinted(_ambient, _ambientTint), spots);
    }

    /// <summary>
    /// The scene's colours are unit floats already; they are taken as they are, opaque.
    /// </summary>
    private static Color Rgb(Numerics.Vector3 c) => new(c.X, c.Y, c.Z);
}
