/*
 * Turns each minimap section list into a MinimapRecord, taking both its record id and its mapset
 * id from the number at the same position in MapSets. Each piece's image becomes a hex image id.
 * Rules then adds hand-written rules for some lists, chosen by list position. Each rule's image
 * becomes the index of the first piece with that image, and the import throws if no piece has it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Engine;

namespace DRADALIA.Rom.Import;

internal static class MinimapImporter
{
    /// <summary>
    /// These are positions in minimaps.Sections, not mapset numbers: Ehud = 3 selects the list
    /// built under MapSets[3], which is 12.
    /// </summary>
    private const int Gwernia = 0, Ehud = 3, MageSchool = 4, RoogEntrance = 5, Barrows = 6;

    /// <summary>
    /// Indexed by list position, so Sections may hold at most eight lists before MapSets[i] throws.
    /// </summary>
    internal static readonly IReadOnlyList<int> MapSets = [4, 14, 7, 12, 11, 6, 9, 10];

    public static List<MinimapRecord> Build(Minimaps minimaps) => minimaps.Sections.Select((list, i) =>
    {
        RecordId id = RecordId.Decimal("minimap", MapSets[i]);
        RecordId mapset = RecordId.Decimal("mapset", MapSets[i]);
        List<MinimapSection> sections = [];
        sections.AddRange(list.Select(s => new MinimapSection(s.Row, s.Column, s.Group, RecordId.Hex("image", s.Image), s.X, s.Y, s.Seen)));
        return new MinimapRecord(id, mapset, sections, Rules(i, list, minimaps));
    }).ToList();

    private static List<MinimapRule> Rules(int list, IReadOnlyList<RomMinimapSection> sections, Minimaps minimaps)
    {
        List<MinimapRule> rules = [];
        void Rule(string chunk, int? image = null, int? flag = null, MinimapBound[]? bounds = null)
        {
            // A chunk is a row letter and a column number, both counted from 1: "I07" gives row
            // 'I' - 'A' + 1 = 9 and column 7.
            int row = chunk[0] - 'A' + 1, col = int.Parse(chunk[1..]);
            // Rules refer to pieces by position in this list rather than by image, so a repeated
            // image resolves to its first piece.
            int? index = image is int a ? Index(sections, a) : null;
            // An empty bounds array is stored as null, the same as passing no bounds.
            rules.Add(new MinimapRule(row, col, index, flag is int f ? DbRecordIds.Flag(f) : null,
                bounds is { Length: > 0 } ? bounds : null));
        }
        // Fills only the second argument and leaves the third null; the Gwernia Z entry below
        // fills only the third instead.
        static MinimapBound Bound(MinimapAxis axis, float value) => new(axis, value, null);
        // Lists at positions 1, 2 and 7 match no case and get an empty rule list. Within a chunk,
        // the rules with bounds or flags are added before that chunk's bare entry.
        switch (list)
        {
            case Gwernia:
                Rule("I07", 42, null, [Bound(MinimapAxis.Y, 4), new(MinimapAxis.Z, null, 26)]);
                Rule("I07", 43, null, [Bound(MinimapAxis.Y, 4)]);
                Rule("I07", 55, null, [Bound(MinimapAxis.Y, 8)]);
                Rule("I07", 56);
                Rule("A01", 14375, null, [Bound(MinimapAxis.X, 35), Bound(MinimapAxis.Z, 25)]);
                Rule("A01", 14377, null, [Bound(MinimapAxis.X, 35)]);
                Rule("A01", 14376, null, [Bound(MinimapAxis.Z, 25)]);
                Rule("A01", 14378);
                Rule("O09", 152, null, [Bound(MinimapAxis.Y, 4)]);
                Rule("O09", 157);
                break;
            case MageSchool:
                Rule("A01", 162, null, [Bound(MinimapAxis.Y, 4)]);
                Rule("A01", 167, null, [Bound(MinimapAxis.Y, 8)]);
                Rule("A01", 170);
                break;
            case Ehud:
                Rule("C11", 128, null, [Bound(MinimapAxis.X, 48), Bound(MinimapAxis.Z, 48)]);
                Rule("C11", 130, null, [Bound(MinimapAxis.X, 48)]);
                Rule("C11", 129, null, [Bound(MinimapAxis.Z, 48)]);
                Rule("C11", 131);
                Rule("I09", 90, null, [Bound(MinimapAxis.X, 16)]);
                Rule("I09", 91);
                // Flag and image pairs come from the ROM data; the bare rule after them has no
                // image, flag or bounds.
                foreach (MinimapFlagImage flag in minimaps.Ehud)
                    Rule("O05", flag.Image, flag.Flag);
                Rule("O05");
                break;
            case RoogEntrance:
                foreach (MinimapFlagImage flag in minimaps.RoogEntrance)
                    Rule("K03", flag.Image, flag.Flag);
                Rule("K03");
                break;
            case Barrows:
                Rule("A02", 193, 4293);
                Rule("A03", 196, 4293);
                Rule("B02", 194, 4292);
                Rule("B02", 195, 4294);
                Rule("B03", 197, 4294);
                Rule("E01", 201, 4291);
                Rule("E01", 198, null, [Bound(MinimapAxis.X, 1.3f)]);
                Rule("E01", 199);
                Rule("E02", 201, 4291);
                Rule("E02", 200);
                Rule("G01", 204, 4286);
                Rule("G01", 205, 4287);
                Rule("G02", 205, 4287);
                Rule("G03", 208, 4288);
                Rule("G03", 212, 4289);
                Rule("H03", 211, 4290);
                break;
        }
        return rules;
    }

    private static int Index(IReadOnlyList<RomMinimapSection> sections, int image)
    {
        for (int i = 0; i < sections.Count; i++)
            if (sections[i].Image == image) return i;
        throw new InvalidDataException($"No minimap piece has image 0x{image:X}.");
    }
}
