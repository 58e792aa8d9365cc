using System.Collections.Generic;

namespace DRADALIA.Rom.Engine;

/// <summary>Music and sounds as the engine gets them from tables, not as a call site names them.</summary>
public sealed record AudioTables(
    IReadOnlyList<int> Script,
    IReadOnlyList<int> Containers,
    IReadOnlyList<int> Explosions,
    IReadOnlyList<IReadOnlyList<int>> OverworldMusicScenes,
    IReadOnlyList<int> JundarMusicScenes,
    IReadOnlyList<int> BattleMusic)
{
    public static AudioTables Read(RomImage rom)
    {
        var sounds = rom.Table(CodeTable.ScriptSounds);
        var containers = Be.S32s(rom.Table(CodeTable.ContainerSounds).Slice(0, 48));
        var music = rom.Table(CodeTable.OverworldMusicScenes);
        // Two zero-terminated lists, one after the other.
        var afternoon = Be.U16sUntilZero(music, 0);
        var night = Be.U16sUntilZero(music, (afternoon.Count + 1) * 2);
        return new(
            Be.U32sUntilZero(sounds, 0),
            containers[..8],
            containers[8..],
            [afternoon, night],
            Be.U16sUntilZero(rom.Table(CodeTable.JundarMusicScenes), 0),
            Be.U16sUntilZero(rom.Table(CodeTable.BattleMusic), 0));
    }
}
