using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// <summary>A place you've been, as the minimap draws it: the folio grid square, the colour group in the portraits, the marker picture, and the small map's own pixel.</summary>
public sealed record RomMinimapSection(int Row, int Column, int Group, bool Seen, int Image, int X, int Y);

/// <summary>A marker picture the game gives a sprite, by which flag is set.</summary>
public sealed record MinimapFlagImage(ushort Flag, int Image);

/// <summary>The minimap's two point-pictures, as the game draws them: the places you've been, to each colour group its markers; and the markers left by your deeds.</summary>
public sealed record Minimaps(IReadOnlyList<IReadOnlyList<RomMinimapSection>> Sections, IReadOnlyList<MinimapFlagImage> Ehud,
    IReadOnlyList<MinimapFlagImage> RoogEntrance, IReadOnlyList<MinimapFlagImage> Barrows)
{
    /// <summary>
    /// Each place is seven big-endian 16-bit words (14 bytes): row, column, group, seen, image, x,
    /// y.
    /// </summary>
    private const int SectionSize = 14;

    public static Minimaps Read(RomImage rom)
    {
        // Groups of places. Each group's list is ended by a zero second word; the whole table by a zero list pointer.
        var table = rom.Table(CodeTable.MinimapSections);
        var sections = new List<IReadOnlyList<RomMinimapSection>>();
        // The table is read as 4-byte pointers until one is zero. A table whose first pointer is
        // zero gives no groups.
        for (int i = 0; Be.U32(table, i * 4) is var p && p != 0; i++)
        {
            var list = CodeSegment.At(rom, p);
            var secs = new List<RomMinimapSection>();
            // Place k starts at byte 14k. The list stops at the first place whose group word (at j
            // + 4) is zero, and that place is not kept.
            for (int j = 0; Be.U16(list, j + 4) != 0; j += SectionSize)
                secs.Add(new(Be.U16(list, j), Be.U16(list, j + 2), Be.U16(list, j + 4), Be.U16(list, j + 6) != 0,
                    Be.U16(list, j + 8), Be.U16(list, j + 10), Be.U16(list, j + 12)));
            sections.Add(secs);
        }

        // Three lists of flag-picture pairs, each ended by a zero picture, the three back to back.
        var flags = rom.Table(CodeTable.MinimapFlagImages);
        var lists = new List<List<MinimapFlagImage>> { new() };
        // Entries are 8 bytes. Each zero picture opens a new list, so the third one makes four
        // lists and ends the loop; the fourth list is always empty.
        for (int i = 0; lists.Count <= 3; i += 8)
        {
            // Both halves are read as 32-bit words. Only the flag's low 16 bits survive the cast.
            uint mask = Be.U32(flags, i), picture = Be.U32(flags, i + 4);
            if (picture == 0) lists.Add(new());
            else lists[^1].Add(new((ushort)mask, (int)picture));
        }

        // Only the first three lists are kept; the empty fourth is dropped.
        return new(sections, lists[0], lists[1], lists[2]);
    }
}

/// <summary>The game's particle images, as indices into the model files' texture arrays.</summary>
public static class ParticleTextures
{
    public static IReadOnlyList<int?> Read(RomImage rom)
    {
        var list = new List<int?>();
        // A negative index means the particle has no texture, and it becomes null.
        list.AddRange(Be.S32s(rom.Table(CodeTable.ParticleTextures)).Select(i => i < 0 ? (int?)null : i));
        return [.. list];
    }
}

/// <summary>The lists the game reads positions from are tables in the ROM, and a hack may move them. Check them against the database; don't guess.</summary>
public static class PositionLists
{
    /// <summary>Check the entity, dialog entity, spell, armour, weapon and gear lists each against the database.</summary>
    public static void Verify(RomImage rom, GameDb db)
    {
        Check(rom, CodeTable.EntityList, db.Entities.Select(r => r.Id));
        Check(rom, CodeTable.DialogEntityList, db.DialogEntities.Select(r => r.Id));
        Check(rom, CodeTable.SpellList, db.Spells.Select(r => r.Id));
        Check(rom, CodeTable.ArmorList, db.Armor.Select(r => r.Id));
        Check(rom, CodeTable.WeaponList, db.Weapons.Select(r => r.Id));
        // Gear ids are two bytes each and are compared whole. The other lists hold one byte per
        // place, compared with the id's Index.
        Check(rom, CodeTable.ItemList, db.Gear.Select(r => r.Id), wide: true);
    }

    private static void Check(RomImage rom, CodeTable table, IEnumerable<ItemId> ids, bool wide = false)
    {
        var list = rom.Table(table).ToArray();
        var expected = ids.ToList();
        int size = wide ? 2 : 1;
        // The ROM list may be longer than the DB, and places past the last record are not checked.
        // With 10 gear records the list needs at least 20 bytes.
        if (list.Length < expected.Count * size) throw new InvalidDataException($"The {table} list holds {list.Length / size} places, the DB {expected.Count} records.");
        for (int i = 0; i < expected.Count; i++)
        {
            // Records are compared in DB order, so the database's row order must match the ROM's.
            ushort got = wide ? Be.U16(list, i * 2) : list[i];
            ushort want = wide ? expected[i].Value : expected[i].Index;
            if (got != want) throw new InvalidDataException($"The {table} list names 0x{got:X} at place {i}, where the DB has {expected[i]}.");
        }
    }
}

/// <summary>The skies <c>ProcessSky</c> draws.</summary>
public static class Skies
{
    private const int SkyObjectSize = 20;
    private const int CloudSize = 28;
    private const int FlareSize = 16;
    public const int SunImage = 418;
    public const int StarImage = 417;
    public const float StarScale = 0.19f;
    public const int TerrainCount = 28;

    /// <summary>The moon's and the anti-moon's pictures.</summary>
    public static (int Glow, int Sheen, int AntiGlow, int AntiSheen, int Still, int StillAnti) MoonImages { get; } = (404, 14239, 405, 14240, 406, 408);

    /// <summary>The twelve cycle values between midnight and noon.</summary>
    public static IReadOnlyList<int> ReadGradients(RomImage rom) => Be.S32s(rom.Table(CodeTable.SkyGradients));

    public static IReadOnlyList<SkyObjectEntry> ReadSkyObjects(RomImage rom)
    {
        var span = rom.Table(CodeTable.SkyObjects);
        var list = new List<SkyObjectEntry>();
        // Only whole 20-byte entries are read. A table with no end marker among them throws below.
        for (int off = 0; off + SkyObjectSize <= span.Length; off += SkyObjectSize)
        {
            var kind = (SkyObjectKind)span[off];
            // The end marker is tested first and ends the list without its other fields being
            // read.
            if (kind == SkyObjectKind.End) return list;
            if (!Enum.IsDefined(kind)) throw new InvalidDataException($"Sky object at 0x{off:X} has type {(int)kind}.");
            // The colour starts at byte 16, after the three floats at 4, 8 and 12.
            list.Add(new(kind, Be.F32(span, off + 4), Be.F32(span, off + 8), Be.F32(span, off + 12), CodeSegment.Colour(span, off + FlareSize)));
        }
        throw new InvalidDataException("The sky objects don't end.");
    }

    /// <summary>The three clouds the game draws, by their <c>Clouds</c> LUT index.</summary>
    public static IReadOnlyList<int> CloudImages { get; } = [399, 400, 401];

    /// <summary>The lens-flare pieces' images, cycling.</summary>
    public static IReadOnlyList<int> FlareImages { get; } = [402, 403, 402];

    public static IReadOnlyList<CloudEntry> ReadClouds(RomImage rom)
    {
        var span = rom.Table(CodeTable.Clouds);
        var list = new List<CloudEntry>();
        for (int off = 0; off + CloudSize <= span.Length; off += CloudSize)
        {
            byte image = span[off]; // an image index equal to the count of clouds ends the list
            if (image == CloudImages.Count) return list;
            // Values 0 to 2 pick a cloud image, 3 ends the list, and anything higher is bad data.
            if (image > CloudImages.Count) throw new InvalidDataException($"Cloud at 0x{off:X} has image {image}.");
            // Bytes 8 to 11 and 16 to 22 are skipped, and byte 23 is read on its own.
            list.Add(new(image, Be.F32(span, off + 4), Be.F32(span, off + 12), span[off + 23], Be.F32(span, off + 24)));
        }
        throw new InvalidDataException("The clouds don't end.");
    }

    public static IReadOnlyList<FlareEntry> ReadLensFlare(RomImage rom)
    {
        var span = rom.Table(CodeTable.LensFlare);
        var list = new List<FlareEntry>();
        // The lens flare has no end marker: every whole 16-byte entry in the table is a piece.
        for (int off = 0; off + FlareSize <= span.Length; off += FlareSize)
        {
            // A piece's image byte must index FlareImages, so only 0, 1 or 2 pass.
            if (span[off] >= FlareImages.Count) throw new InvalidDataException($"Lens flare piece at 0x{off:X} has image {span[off]}.");
            list.Add(new(span[off], Be.F32(span, off + 4), Be.F32(span, off + 8), CodeSegment.Colour(span, off + 12)));
        }
        return list;
    }

    /// <summary>What a terrain draws: skybox kind and whether the gradient is stepped.</summary>
    public static (int SkyboxKind, bool Stepped) ForTerrain(int terrain) => terrain switch
    {
        3 or 26 => (3, true), // mountain interior, twilight
        4 => (5, true), // desert
        6 or 11 or 13 or 14 or 15 or 16 => (6, false), // houses, tunnel, npc castle, palace, underground, underground palace
        8 => (7, false),
        9 => (8, false),
        10 => (4, true),
        18 => (2, true), // darkworld
        _ => (1, true), // overworld
    };
}
