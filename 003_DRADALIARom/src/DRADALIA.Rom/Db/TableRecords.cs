using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DRADALIA.Rom.Text;

namespace DRADALIA.Rom.Db;

/// <summary>An armor record: a 23-byte name, the item id, stats, price and equipment bonuses.</summary>
public sealed record RomArmorRecord(
    ItemId Id,
    string Name,
    byte Slot, byte Defense, byte Protection, sbyte Dexterity, byte Unk1D, sbyte Stealth,
    ushort Price, byte ExpBonus,
    EquipmentBonuses Bonuses
)
{
    /// <summary>One record, sized as on disk.</summary>
    public const int Size = 48;

    internal static RomArmorRecord Read(ref RecordReader r)
    {
        // The name comes before the id on disk but after it in the constructor, so it is read into
        // a local first to keep the reads in on-disk order.
        string name = r.Name(23);
        // C# evaluates arguments left to right, so this argument order is the field order on disk.
        return new(r.Id(), name, r.U8(), r.U8(), r.U8(), r.S8(), r.U8(), r.S8(), r.U16Le(), r.U8(), EquipmentBonuses.Read(ref r));
    }
}

/// <summary>A gear record: a 20-byte name, the item id, stats, requirements, price and equipment bonuses.</summary>
public sealed record GearRecord(
    ItemId Id,
    string Name,
    ushort ExpMultiplier,
    byte Damage, byte Protection, byte RequiredStrength, byte RequiredIntelligence,
    ushort Price,
    EquipmentBonuses Bonuses
)
{
    /// <summary>One record, sized as on disk.</summary>
    public const int Size = 44;

    internal static GearRecord Read(ref RecordReader r)
    {
        // Read before the id for the same on-disk order as the armor record.
        string name = r.Name(20);
        return new(r.Id(), name, r.U16Le(), r.U8(), r.U8(), r.U8(), r.U8(), r.U16Le(), EquipmentBonuses.Read(ref r));
    }
}

/// <summary>A line of game text with its flag number. Each line is stored as a length (one byte, or a
/// 16-bit big-endian value) followed by the encrypted text, which starts with the decimal flag and a space;
/// the list ends at the <c>****</c> marker.</summary>
public sealed record FlaggedText(ushort Flag, string Text)
{
    static ReadOnlySpan<byte> EndMarker => "****"u8;

    internal static IReadOnlyList<FlaggedText> ReadList(ReadOnlySpan<byte> data, bool wideLengths)
    {
        var r = new RecordReader(data);
        var list = new List<FlaggedText>();
        while (!r.StartsWith(EndMarker))
        {
            // Wide lengths are big-endian.
            ushort length = wideLengths ? r.U16Be() : r.U8();
            list.Add(Parse(GameText.Decrypt(r.Bytes(length), 0, 0)));
        }
        return list;
    }

    static FlaggedText Parse(string line)
    {
        const NumberStyles DecimalFlag = NumberStyles.None;
        int space = line.IndexOf(' ');
        // A missing space (-1) or a leading space (0) both fail. NumberStyles.None rejects signs
        // and whitespace, and values above 65535 fail to parse.
        if (space <= 0 || !ushort.TryParse(line.AsSpan(0, space), DecimalFlag, CultureInfo.InvariantCulture, out ushort flag))
            throw new InvalidDataException($"Expected a flag number before \"{line}\".");
        // Only the first space splits, so "12 Go north" gives flag 12 and text "Go north".
        return new FlaggedText(flag, line[(space + 1)..]);
    }
}
