/*
 * Writes the string tables and font descriptions to strings.json and fonts.json, reading strings
 * from the game database and font layouts and images from the ROM and its archive.
 */
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Engine;
using DRADALIA.Rom.Borg;
using DRADALIA.Rom.Graphics;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Import;

internal static class TextImporter
{
    public static void Import(ImportContext ctx)
    {
        ctx.Report("Text");
        ctx.WriteRecords("strings.json", BuildStrings(ctx.Db));
        ctx.WriteRecords("fonts.json", BuildFonts(Fonts.Read(ctx.Rom), ctx.Archive));
    }

    /// <summary>
    /// Builds one record per RomStringTable value, using its numeric value as the id and its name
    /// as the record name; every string is unescaped.
    /// </summary>
    internal static List<StringsRecord> BuildStrings(Db.GameDb db) => System.Enum.GetValues<RomStringTable>().Select(table =>
        {
            RecordId id = RecordId.Decimal("strings", (int)table);
            string name = table.ToString();
            List<string> strings = [];
            strings.AddRange(db.Strings[table].Select(DialogueText.Unescape));
            return new StringsRecord(id, name, strings);
        }).ToList();

    internal static List<FontRecord> BuildFonts(Fonts fonts, Borg.BorgArchive archive)
    {
        SortedDictionary<string, int> glyphs = new(System.StringComparer.Ordinal);
        for (int i = 0; i < fonts.Glyphs.Count; i++)
            if (fonts.Glyphs[i] != 43) glyphs[((char)(32 + i)).ToString()] = fonts.Glyphs[i];
        SortedDictionary<string, Rgba> colors = new(System.StringComparer.Ordinal);
        for (int i = 0; i < fonts.ButtonColors.Count; i++)
        {
            var (red, green, blue) = fonts.ButtonColors[i];
            // Colour keys continue from character 127, and each colour is fully opaque.
            colors[((char)(127 + i)).ToString()] = new Rgba(red, green, blue, 0xFF);
        }
        return fonts.Faces.Select((face, i) =>
        {
            Borg8Image image = Borg8Image.Parse(archive.Read(face.Image));
            // Cell size uses integer division: a 256-pixel-wide image with 16 columns gives 16.
            // Every font record gets the same glyph and colour dictionary instances.
            return new FontRecord(RecordId.Decimal("font", i), RecordId.Hex("image", face.Image), face.Rows, face.Columns,
                image.Width / face.Columns, image.Height / face.Rows, Fonts.MeasureGlyphs(image, face.Rows, face.Columns), glyphs, colors);
        }).ToList();
    }
}
