using DRADALIA.Core.Movement;
using DRADALIA.Core.MapObjects;
using DRADALIA.Core.Scripts;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Trek;

/// <summary>What Trek needs from whoever hosts it.</summary>
public interface ITrekHost : IScriptHost, ITransitionHost
{
	/// <summary>The player just stepped through a door.</summary>
	void Arrived();

	/// <summary>Someone started talking with the player, or the conversation changed.</summary>
	void ConversationChanged();

	IRootMotion Motion(Wanderer wanderer);           // The clip that moves whoever you are asking about.
	void Animate(LoadedMap map, SceneObject actor, int request); // Start an animation by its request number; the host plays it.
	void Changed(LoadedMap map, SceneObject scene);  // A map just gained or lost an object.
	void Log(string text);
	void Warn(string text);
	void Regated(LoadedMap map) { }    // A gate just swung shut.
	void PutOut(LoadedMap map, SceneObject scene) => Changed(map, scene); // Put out, not picked up.
}
