using Godot;
using System;

using DRADALIA.Core;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins;
using DRADALIA.Views;
using GVector3 = Godot.Vector3;
using Vector3 = System.Numerics.Vector3;

namespace DRADALIA.Game;

/// <summary>
/// How one cut-scene body is drawn: the body view, what it holds,
/// and a shadow.
/// </summary>
public partial class CutSceneActorView : BodyView
{
	public CutSceneActor Actor { get; }

	public CutSceneActorView(CutSceneActor actor,
		PluginSet plugins, Models models,
		Texture2D shadow)
		: base(
			$"Actor {actor.Entity}",
			actor.Body,
			actor.Look,
			plugins,
			models,
			shadow,
			null)
	{
		Actor = actor;
		// Sync reads Actor.Held, so Actor is set first.
		Sync();
	}

	/// <summary>
	/// Actor stays null here, so Sync and Draw would throw on a view built this way.
	/// </summary>
	public CutSceneActorView()
	{
		Actor = null;
	}

	public override void Sync()
	{
		base.Sync();
		// When nothing is held, an empty array is passed, so Hold still runs.
		Hold(Actor.Held is { } held
			? new[] { (HeldModel?)new HeldModel(held, 0, 0f) }
			: Array.Empty<HeldModel?>());
	}

	/// <summary>
	/// Places the shadow, faded the way the body fades.
	/// </summary>
	public void Draw(CollisionWorld world,
		Vector3 aim, float distance)
	{
		float alpha = Fade(aim,
			Actor.Hidden, distance).Alpha;
		PlaceShadow(world, BodyShadow.DrawAlpha(distance, alpha,
			Actor.Entity == GameState.Alaron));
	}
}
