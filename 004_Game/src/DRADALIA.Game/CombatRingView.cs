/*
 * Keeps a pool of teardrop markers built once from CombatMarkers.Scene and, on each Sync, lays the
 * first ones onto the battle's ring points while hiding the rest. Face and Draw then touch only
 * the markers that Sync left visible, so Sync should run first each frame.
 */
using Godot;
using System;
using System.Collections.Generic;

using DRADALIA.Core.Combat;
using DRADALIA.Views;
using GVector3 = Godot.Vector3;
using Vector3 = System.Numerics.Vector3;

namespace DRADALIA.Game;

/// <summary>
/// The attack ring: a teardrop-shaped marker on every ring point.
/// </summary>
public partial class CombatRingView : Node3D
{
	private readonly List<(Node3D Node, ScrollingScene Scroll,
		List<Node3D> Facings)> _teardrops = new();

	public CombatRingView(Models models)
	{
		Name = "Ring";

		for (int i = 0; i < CombatMarkers.Pool; i++)
		{
			Node3D node = models.Instantiate(CombatMarkers.Scene);
			// A failed instantiation ends the pool early, so fewer markers exist than
			// CombatMarkers.Pool.
			if (node is null)
				break;

			AddChild(node);
			node.Visible = false;
			_teardrops.Add((node,
				models.Scrolls.Attach(CombatMarkers.Scene, node),
				Billboards.Facings(node)));
		}

		PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
	}

	public CombatRingView()
	{
	}

	public void Sync(Battle battle)
	{
		ReadOnlySpan<Vector3> points = battle.Ring.Points;

		// The rings only show while no move is playing.
		bool shown = !battle.ActionActive;

		for (int i = 0; i < _teardrops.Count; i++)
		{
			Node3D node = _teardrops[i].Node;
			// With 8 markers and 5 points, markers 0 to 4 show and 5 to 7 hide; points past the
			// pool get no marker.
			node.Visible = shown && i < points.Length;

			if (node.Visible)
				node.Position = points[i].ToGodot();
		}
	}

	/// <summary>
	/// Turns every visible marker towards the camera.
	/// </summary>
	public void Face(GVector3 camera)
	{
		foreach ((Node3D node, _, List<Node3D> facings) in _teardrops)
		{
			if (node.Visible)
				Billboards.Face(facings, camera);
		}
	}

	public void Draw()
	{
		foreach ((Node3D node, ScrollingScene Scroll, _) in _teardrops)
		{
			if (node.Visible)
				Scroll?.Draw();
		}
	}
}
