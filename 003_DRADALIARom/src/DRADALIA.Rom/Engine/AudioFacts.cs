using System.Collections.Generic;
using System.Linq;
using DRADALIA.Rom.Maps;

namespace DRADALIA.Rom.Engine;

/// <summary>What the ROM itself plays, by screen, where the screen determines it.</summary>
public static class AudioFacts
{
    public const int Title = 1586;
    public const int Credits = 1497;
    public const int Rain = 1819;
    public const int Experience = 1511;
    public const int LevelUp = 1512;
    public const int GoldGained = 1837;
    public const int GoldPaid = 1838;
    public const int Cursor = 1851;
    public const int PageCursor = 1853;
    public const int Accept = 1856;
    public const int Back = 1857;
    public const int TabBack = 1869;
    public const int TabForward = 1870;
    public const int Member = 1849;
    public const int CheatAccepted = 1816;
    public const int CheatRejected = 1825;

    // One per scene list in AudioTables.OverworldMusicScenes.
    public static readonly int[] OverworldMusic = [1580, 1514];

    public static int? ChunkMusic(MapChunk chunk, AudioTables tables) => chunk.Set switch
    {
        MapSet.Overworld => tables.OverworldMusicScenes
            .Select((scenes, i) => (scenes, i))
            .FirstOrDefault(l => l.scenes.Contains(chunk.Scene)) is { scenes: not null } o
                ? OverworldMusic[o.i] : null,
        MapSet.JundarInteriors => tables.JundarMusicScenes.Contains(chunk.Scene)
            ? 1564 : null,
        MapSet.ChaosIsle => (chunk.Column & 2) == 0 ? 1495 : 1493,
        _ => null,
    };

    /// <summary>The thunder sounds.</summary>
    public static readonly int[] Thunder = [1820, 1821, 1822, 1823];

    /// <summary>
    /// The music a map set plays, or none where it isn't fixed by the set.
    /// </summary>
    public static IReadOnlyList<int> MapMusic(MapSet set, AudioTables tables) => set switch
    {
        MapSet.GwerniaCastle => [1533],
        MapSet.Erromon => [1936],
        MapSet.EhudUnder => [1503],
        MapSet.Ugarit => [1563],
        MapSet.Battlefields => tables.BattleMusic,
        _ => [],
    };
}
