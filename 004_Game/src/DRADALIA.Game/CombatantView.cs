using System.Numerics;
using Godot;
using DRADALIA.Core;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Particles;
using DRADALIA.Core.Physics;
using DRADALIA.Core.Sky;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using Vector3 = System.Numerics.Vector3;

namespace DRADALIA.Game
{
    // A combatant on screen: its body model, what it holds and its shadow
    public partial class CombatantView : BodyView
    {
        public CombatantView(Combatant combatant, PluginSet plugins, Models models, Texture2D shadow)
            : base($"Combatant {combatant.Slot}", combatant.Body, combatant.Look, plugins, models, shadow)
        {
            Combatant = combatant;
            // Synced at once, so what it holds is in place before the first battle tick.
            Sync();
        }

        // The parameterless form Godot's own node plumbing constructs a type by
        public CombatantView() { }

        public Combatant Combatant { get; }

        public override void Sync()
        {
            base.Sync();
            // The base body is synced first; what it holds follows it.
            Hold(Combatant.Held);
        }

        IParticleAnchor _anchor;
        /// <summary>
        /// The anchor is kept once a model exists. While Model is null, null is stored and the
        /// lookup is tried again on the next call.
        /// </summary>
        public IParticleAnchor Anchor => _anchor ??= Model is { } m ? ParticlesView.Anchor(m) : null;

        // One of the rig's own locators wherever this combatant's pose has it
        public Vector3? Locator(int index) => Anchor is { } a && a.TryLocator(new ParticleLocator(index, 0), out Matrix4x4 m) ? m.Translation : null;

        // This tick's light tint and fog gate, straight off the combatant's own state: no tint
        // is the asset's own colours
        public void Tinted(Vector3 halfSky, float fade)
        {
            BodyTint tint = Combatant.Tint;
            // A tint with zero level and zero rate counts as no tint, so the asset's own colours
            // stay.
            Vector3? ambient = tint is null || (tint.Level == 0 && tint.Rate == 0) ? null
                : SkyColors.ToBytes(tint.Ambient(halfSky, fade));
            N64Material.SetBodyAmbient(Meshes, ambient?.ToGodot());
            N64Material.SetUnfogged(Meshes, Combatant.Unfogged);
        }

        // This combatant's share of the arena drawing: its shadow at its fade and alpha, and what
        // it holds facing the eye in the scenery's colour
        public void Draw(CollisionWorld world, Vector3 aim, Vector3 eye, Vector3 scenery)
        {
            byte pane = Combatant.Alpha;
            // Only the second part of Fade's result, the factor, is used. The same 128 goes to
            // DrawAlpha.
            float factor = Fade(aim, false, 128, pane).Item2;
            // The shadow's alpha also depends on whether this combatant's entity is
            // GameState.Alaron.
            PlaceShadow(world, BodyShadow.DrawAlpha(128, factor, Combatant.Entity == GameState.Alaron, pane));
            FaceHeld(eye.ToGodot());
            TintHeld(new Color(scenery.X, scenery.Y, scenery.Z));
        }
    }
}
