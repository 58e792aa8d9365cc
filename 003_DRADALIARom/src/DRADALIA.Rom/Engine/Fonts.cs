using System.Buffers.Binary;
using System.Linq;
using DRADALIA.Rom.Graphics;

namespace DRADALIA.Rom.Engine;

/// <summary>The game's font: which sheets make up which faces, the glyph table, and the colours of its
/// text buttons. Glyphs are laid out on a grid of glyph cells.</summary>
public sealed record Fonts(IReadOnlyList<FontFace> Faces, IReadOnlyList<int> Glyphs, IReadOnlyList<(byte R, byte G, byte B)> ButtonColors)
{
    /// <summary>The first letter of the glyph set.</summary>
    public const int FirstCharacter = 0x20;

    /// <summary>The value a glyph holds when it is never drawn.</summary>
    public const int NotDrawn = 0x2B;

    /// <summary>The character the first text button uses.</summary>
    public const int FirstButton = 0x7F;

    /// <summary>Reads the rom's font faces, glyph table and button colours.</summary>
    public static Fonts Read(RomImage rom)
    {
        ReadOnlySpan<byte> faces = rom.Table(CodeTable.FontFaces);
        var sheets = new List<FontFace>();
        for (int position = 0; position + 8 <= faces.Length && Be.U32(faces, position) != 0; position += 8)
            sheets.Add(new FontFace((int)Be.U32(faces, position), faces[position + 4], faces[position + 5]));
        List<int> glyphs = rom.Table(CodeTable.FontGlyphs).ToArray().Select(b => (int)b).ToList();
        ReadOnlySpan<byte> buttons = rom.Table(CodeTable.FontColors);
        var colors = new List<(byte R, byte G, byte B)>();
        for (int position = 0; position + 3 <= buttons.Length && buttons.Slice(position, 3).IndexOfAnyExcept((byte)0) >= 0; position += 3)
            colors.Add((buttons[position], buttons[position + 1], buttons[position + 2]));
        return new Fonts(sheets, glyphs, colors);
    }

    /// <summary>Measures a font sheet's grid of glyphs: how wide each is.</summary>
    /// <param name="sheet">The decoded font.</param>
    /// <param name="rows">The rows of glyph cells the font has.</param>
    /// <param name="columns">The columns of glyph cells the font has.</param>
    /// <returns>One width per glyph, column by column, from zero to the whole cell.</returns>
    public static IReadOnlyList<int> MeasureGlyphs(Borg8Image sheet, int rows, int columns)
    {
        int bytesPerTexel = sheet.Format switch
        {
            Borg8Format.Rgba32 => 4,
            Borg8Format.Rgba16 or Borg8Format.Ia16 => 2,
            Borg8Format.Ci8 or Borg8Format.Ia8 or Borg8Format.I8 => 1,
            _ => throw new NotSupportedException($"No font is {sheet.Format}, whose glyph widths the original measures wrongly.")
        };
        ReadOnlySpan<byte> bitmap = sheet.Bitmap;
        int width = sheet.Width;
        int cellWidth = width / columns, cellHeight = sheet.Height / rows;
        var widths = new int[rows * columns];
        for (int glyph = 0; glyph < widths.Length; glyph++)
        {
            int cell = glyph % rows * cellHeight * width + glyph / rows * cellWidth;
            uint backdrop = Texel(bitmap, bytesPerTexel, bytesPerTexel == 1 ? cell + cellWidth - 1 : cell + cellWidth);
            int widest = cellWidth;
            if (Texel(bitmap, bytesPerTexel, cell + cellWidth - 1) == backdrop)
                while (widest > 0 && Texel(bitmap, bytesPerTexel, cell + widest - 1) == backdrop)
                    widest--;
            widths[glyph] = widest;
        }
        return widths;
    }

    /// <summary>Reads a big-endian texel of the given size.</summary>
    internal static uint Texel(ReadOnlySpan<byte> bitmap, int bytesPerTexel, int index) => bytesPerTexel switch
    {
        4 => BinaryPrimitives.ReadUInt32BigEndian(bitmap[(index * 4)..]),
        2 => BinaryPrimitives.ReadUInt16BigEndian(bitmap[(index * 2)..]),
        _ => bitmap[index]
    };
}
