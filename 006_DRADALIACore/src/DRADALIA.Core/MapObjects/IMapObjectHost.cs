using System.Numerics;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.MapObjects;

/// <summary>What scene data cannot do by itself. The shell implements these members, so the world
/// model does not depend upon input, saves or rendering.</summary>
public interface IMapObjectHost
{
    /// <summary>The party steps onto a teleporter.</summary>
    void Teleport(LoadedMap from, TeleporterObject teleporter);

    /// <summary>Loot the party have not yet taken.</summary>
    void OpenLoot(ItemPile loot, int gold);

    /// <summary>A conversation starts.</summary>
    void StartScript(LoadedMap map, DialogueObject dialogue);

    /// <summary>An animation request for one actor.</summary>
    void Animate(LoadedMap map, SceneObject actor, int request);

    /// <summary>A scene object has been altered, so what the party see is different.</summary>
    void Changed(LoadedMap map, SceneObject scene);

    /// <summary>One sound.</summary>
    void Sound(OneShot sound);

    /// <summary>A voice. Default keeps existing and test hosts indifferent.</summary>
    public void Talk(LoadedMap map, MonsterPartyObject party) { }

    /// <summary>An explosion. Default keeps existing and test hosts indifferent.</summary>
    public void Explode(Vector3 at) { }
}
