/*
 * Decodes cinematics from two tables that share an index. Each 16-byte cinematics entry holds four
 * code addresses: scene ids, captions, audio and camera ranges. The fades table holds one address
 * per cinematic. Scenes end at a zero id and fades end at a zero first byte.
 */
using System.Collections.Generic;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// A cinematic, and its fades.
/// </summary>
public sealed record RomCinematic(
    IReadOnlyList<CinematicScene> Scenes,
    IReadOnlyList<RomCinematicFade> Fades,
    ushort DoneFlag);

public sealed record CinematicScene(int Animation, int Audio, int? Captions, float Near, float Far);

public sealed record RomCinematicFade(int Scene, CinematicFadeColor Color, ushort Start, ushort Length, short Hold);

public static class Cinematics
{
    public static IReadOnlyList<RomCinematic> Read(RomImage rom)
    {
        var table = rom.Table(CodeTable.Cinematics);
        var fadeTable = rom.Table(CodeTable.CinematicFades);

        var cinematics = new List<RomCinematic>();
        // Any trailing partial 16-byte entry is ignored.
        for (var c = 0; c < table.Length / 16; c++)
        {
            var ids = CodeSegment.At(rom, Be.U32(table, c * 16));
            var captions = CodeSegment.At(rom, Be.U32(table, c * 16 + 4));
            var audio = CodeSegment.At(rom, Be.U32(table, c * 16 + 8));
            var camera = CodeSegment.At(rom, Be.U32(table, c * 16 + 12));

            var scenes = new List<CinematicScene>();
            // Scene s reads slot s of four parallel arrays: 4-byte ids and audio, 2-byte captions,
            // and 8-byte near/far camera pairs.
            for (var s = 0; Be.U32(ids, s * 4) != 0; s++)
            {
                var caption = Be.U16(captions, s * 2);
                scenes.Add(new CinematicScene(
                    (int) Be.U32(ids, s * 4),
                    (int) Be.U32(audio, s * 4),
                    caption is 0xFFFF ? null : caption,
                    Be.F32(camera, s * 8),
                    Be.F32(camera, s * 8 + 4)));
            }

            var fades = CodeSegment.At(rom, Be.U32(fadeTable, c * 4));
            var keyframes = new List<RomCinematicFade>();
            // Fade records are 8 bytes, and the first byte is a 1-based scene number, so 1 maps to
            // scene 0.
            for (var f = 0; fades[f] != 0; f += 8)
            {
                keyframes.Add(new RomCinematicFade(
                    fades[f] - 1,
                    (CinematicFadeColor) fades[f + 1],
                    Be.U16(fades, f + 2),
                    Be.U16(fades, f + 4),
                    Be.S16(fades, f + 6)));
            }

            // The done flag is the 16-bit value just past the last caption, so with 3 scenes it is
            // read at offset 6.
            cinematics.Add(new RomCinematic(scenes, keyframes, Be.U16(captions, scenes.Count * 2)));
        }

        return cinematics;
    }
}
