/*
 * Decodes and encodes one Controller Pak save note as a PakSave. The fixed-offset fields come
 * first and are read and written big-endian with BinaryPrimitives, the thumbnail among them. From
 * BitsAt to the note's end, a BitReader or BitWriter walks the packed sections, passing itself by
 * ref to PakSheet and PakItem so all share one bit position. Decode and Encode must visit the bit
 * sections in the same order with the same widths, or every field after a mismatch shifts. The
 * schoolOf function is passed through to the sheets unchanged.
 */
using System.Buffers.Binary;
using System.Text;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Rom.Rig;

/// <summary>
/// One save note of the Controller Pak, decoded. The note begins with the whole-byte fields:
/// play time, clock, gold, the four portraits, the save's and Alaron's names, the place, the
/// weather, the chart and the thumbnail. Packed bits follow: the flags, the minimaps' sections,
/// the party's four sheets and the kept characters', Alaron's spells, the inventory, the reserved
/// items' counts and the key gear.
/// </summary>
public sealed class PakSave
{
    /// <summary>
    /// This is twenty-eight of the pak's 256-byte pages, 7168 bytes.
    /// </summary>
    public const int NoteSize = 28 * 256;
    public const int FlagCount = 5001;
    public const int MinimapBits = 1024;
    public const int PartySlots = 4;
    public const int KeptSlots = 5;
    public const int AlaronSpellSlots = 39;
    public const int InventorySlots = 128;
    public const int ReservedSlots = 80;
    public const int KeyGearSlots = 13;
    public const int ThumbnailPixels = 64 * 32;
    private const int NameSize = 16;
    /// <summary>
    /// The place comes right after the portraits at 12 and the two 16-byte names at 0x14 and 0x24.
    /// </summary>
    private const int PlaceAt = 0x34;
    /// <summary>
    /// Four 32-bit weather words fill 0x60 to 0x6F, ending where the chart begins.
    /// </summary>
    private const int WeatherAt = 0x60;
    private const int ChartAt = 0x70;
    /// <summary>
    /// 0x70 plus the chart's 228 bytes puts the thumbnail at 0x154, and its 4096 bytes put the
    /// packed bits at 0x1154.
    /// </summary>
    private const int ThumbnailAt = ChartAt + PakChart.Size;
    private const int BitsAt = ThumbnailAt + ThumbnailPixels * 2;

    public uint PlayTime { get; init; }
    public uint Clock { get; init; }
    public uint Gold { get; init; }
    /// <summary>The party's entities, 0 for an empty place.</summary>
    public IReadOnlyList<ushort> Portraits { get; init; } = [0, 0, 0, 0];
    /// <summary>The name the save is listed under.</summary>
    public string Name { get; init; } = "";
    public string AlaronName { get; init; } = "";
    public required PakPlace Place { get; init; }
    public PakWeather Weather { get; init; } = new(0, 0, 0, 0);
    public PakChart Chart { get; init; } = PakChart.Of([]);
    /// <summary>64 × 32 pixels of RGBA 5551.</summary>
    public IReadOnlyList<ushort> Thumbnail { get; init; } = new ushort[ThumbnailPixels];
    public IReadOnlySet<int> Flags { get; init; } = new HashSet<int>();
    /// <summary>The seen sections of the minimaps, numbered through all of them in turn.</summary>
    public IReadOnlySet<int> Minimaps { get; init; } = new HashSet<int>();
    public IReadOnlyList<PakSheet?> Party { get; init; } = new PakSheet?[PartySlots];
    public IReadOnlyList<PakSheet?> Kept { get; init; } = new PakSheet?[KeptSlots];
    /// <summary>The levels of Alaron's black, white and yellow spells, the three schools' slots end to end.</summary>
    public IReadOnlyList<int> AlaronSpells { get; init; } = [];
    public IReadOnlyList<PakStack> Inventory { get; init; } = [];
    /// <summary>How many of each reserved item the party holds.</summary>
    public IReadOnlyList<int> Reserved { get; init; } = new int[ReservedSlots];
    public IReadOnlyList<PakItem?> KeyGear { get; init; } = new PakItem?[KeyGearSlots];

    public static PakSave Decode(ReadOnlySpan<byte> note, Func<int, MagicSchool> schoolOf)
    {
        // A longer span is accepted, but only its first NoteSize bytes are read.
        if (note.Length < NoteSize)
            throw new InvalidDataException($"A save note is 0x{NoteSize:X} bytes, not 0x{note.Length:X}.");
        var bits = new BitReader(note[BitsAt..NoteSize]);
        var flags = Set(ref bits, FlagCount);
        var minimaps = Set(ref bits, MinimapBits);
        var party = Sheets(ref bits, PartySlots, true, schoolOf);
        var kept = Sheets(ref bits, KeptSlots, false, schoolOf);
        var spells = new int[AlaronSpellSlots];
        // Each level takes four bits, so it reads as 0 to 15.
        for (int i = 0; i < spells.Length; i++) spells[i] = (int)bits.Read(4);
        var inventory = new List<PakStack>();
        // All 128 slots are kept, empty ones included, each an eight-bit quantity followed by its
        // item.
        for (int i = 0; i < InventorySlots; i++)
        {
            int quantity = (int)bits.Read(8);
            inventory.Add(new PakStack(quantity, PakItem.Read(ref bits)!));
        }
        var reserved = new int[ReservedSlots];
        for (int i = 0; i < reserved.Length; i++) reserved[i] = (int)bits.Read(8);
        var keyGear = new PakItem?[KeyGearSlots];
        for (int i = 0; i < keyGear.Length; i++) keyGear[i] = PakItem.Read(ref bits);

        var thumbnail = new ushort[ThumbnailPixels];
        // Pixels are big-endian halfwords, two bytes apiece from ThumbnailAt.
        for (int i = 0; i < thumbnail.Length; i++) thumbnail[i] = BinaryPrimitives.ReadUInt16BigEndian(note[(ThumbnailAt + i * 2)..]);
        var portraits = new ushort[4];
        // The four portraits sit at 12, 14, 16 and 18.
        for (int i = 0; i < portraits.Length; i++) portraits[i] = BinaryPrimitives.ReadUInt16BigEndian(note[(12 + i * 2)..]);
        return new PakSave
        {
            PlayTime = U32(note, 0),
            Clock = U32(note, 4),
            Gold = U32(note, 8),
            Portraits = portraits,
            Name = Text(note.Slice(0x14, NameSize)),
            AlaronName = Text(note.Slice(0x24, NameSize)),
            Place = PakPlace.Read(note[PlaceAt..]),
            Weather = new PakWeather((int)U32(note, WeatherAt), (int)U32(note, WeatherAt + 4), (int)U32(note, WeatherAt + 8), (int)U32(note, WeatherAt + 12)),
            Chart = PakChart.Read(note[ChartAt..]),
            Thumbnail = thumbnail,
            Flags = flags,
            Minimaps = minimaps,
            Party = party,
            Kept = kept,
            AlaronSpells = spells,
            Inventory = inventory,
            Reserved = reserved,
            KeyGear = keyGear,
        };
    }

    public byte[] Encode(Func<int, MagicSchool> schoolOf)
    {
        // A fresh array is all zero, so anything left unwritten stays zero, such as name padding,
        // empty slots' bytes or a short thumbnail.
        var note = new byte[NoteSize];
        var b = note.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(b, PlayTime);
        BinaryPrimitives.WriteUInt32BigEndian(b[4..], Clock);
        BinaryPrimitives.WriteUInt32BigEndian(b[8..], Gold);
        // Portraits past the fourth are ignored, and missing ones stay 0, an empty place.
        for (int i = 0; i < Math.Min(4, Portraits.Count); i++) BinaryPrimitives.WriteUInt16BigEndian(b[(12 + i * 2)..], Portraits[i]);
        Text(Name, b.Slice(0x14, NameSize));
        Text(AlaronName, b.Slice(0x24, NameSize));
        Place.Write(b[PlaceAt..]);
        // These are written in this order at 0x60, 0x64, 0x68 and 0x6C.
        int[] weather = [Weather.Intensity, Weather.Fog, Weather.Storm, Weather.Precipitation];
        for (int i = 0; i < weather.Length; i++) BinaryPrimitives.WriteInt32BigEndian(b[(WeatherAt + i * 4)..], weather[i]);
        Chart.Write(b[ChartAt..]);
        for (int i = 0; i < Math.Min(ThumbnailPixels, Thumbnail.Count); i++) BinaryPrimitives.WriteUInt16BigEndian(b[(ThumbnailAt + i * 2)..], Thumbnail[i]);

        // The writer covers BitsAt to the note's end, the same span Decode reads.
        var bits = new BitWriter(b[BitsAt..]);
        Set(ref bits, Flags, FlagCount, "flag");
        Set(ref bits, Minimaps, MinimapBits, "minimap section");
        for (int i = 0; i < PartySlots; i++) PakSheet.Write(ref bits, i < Party.Count ? Party[i] : null, true, schoolOf);
        for (int i = 0; i < KeptSlots; i++) PakSheet.Write(ref bits, i < Kept.Count ? Kept[i] : null, false, schoolOf);
        if (AlaronSpells.Count > AlaronSpellSlots)
            throw new InvalidOperationException($"Alaron's {AlaronSpells.Count} spell slots don't fit the save's {AlaronSpellSlots}.");
        // Missing slots are written as 0, and BitWriter keeps only the low four bits of each
        // level.
        for (int i = 0; i < AlaronSpellSlots; i++) bits.Write(i < AlaronSpells.Count ? (uint)AlaronSpells[i] : 0, 4);
        for (int i = 0; i < InventorySlots; i++)
        {
            var stack = i < Inventory.Count ? Inventory[i] : null;
            // A slot with no item gets quantity 0 whatever its Quantity says, and a missing slot
            // is written like an empty one.
            bits.Write((uint)(stack?.Item == null ? 0 : stack.Quantity), 8);
            PakItem.Write(ref bits, stack?.Item);
        }
        for (int i = 0; i < ReservedSlots; i++) bits.Write(i < Reserved.Count ? (uint)Reserved[i] : 0, 8);
        for (int i = 0; i < KeyGearSlots; i++) PakItem.Write(ref bits, i < KeyGear.Count ? KeyGear[i] : null);
        return note;
    }

    private static uint U32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

    /// <summary>
    /// The field ends at its first zero byte, or runs all 16 bytes when it has none, so a name of
    /// exactly 16 letters reads back whole.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> b) => Encoding.ASCII.GetString(b.IndexOf((byte)0) is >= 0 and var end ? b[..end] : b);

    private static void Text(string text, Span<byte> field)
    {
        // Longer text is refused before anything is written. Shorter text leaves the rest of the
        // field as it was, which is zero in a fresh note.
        if (Encoding.ASCII.GetByteCount(text) > field.Length)
            throw new InvalidOperationException($"\"{text}\" is longer than the save's {field.Length} letters.");
        Encoding.ASCII.GetBytes(text, field);
    }

    private static HashSet<int> Set(ref BitReader bits, int count)
    {
        var set = new HashSet<int>();
        // Bit i set puts i in the set, so bits 1,0,0,1 give {0, 3}.
        for (int i = 0; i < count; i++) if (bits.Read(1) != 0) set.Add(i);
        return set;
    }

    private static void Set(ref BitWriter bits, IReadOnlySet<int> set, int count, string what)
    {
        // Every member is checked before any of this set's bits is written, so an out-of-range
        // value throws first.
        if (set.Where(i => i < 0 || i >= count).Select(i => (int?)i).FirstOrDefault() is { } outside)
            throw new InvalidOperationException($"The save keeps {what}s 0 to {count - 1}, not {outside}.");
        // This writes one bit per index in order, the reverse of the reading Set.
        for (int i = 0; i < count; i++) bits.Write(set.Contains(i) ? 1u : 0u, 1);
    }

    private static PakSheet?[] Sheets(ref BitReader bits, int count, bool party, Func<int, MagicSchool> schoolOf)
    {
        var sheets = new PakSheet?[count];
        // Every slot uses the same party flag, which PakSheet receives for each sheet.
        for (int i = 0; i < count; i++) sheets[i] = PakSheet.Read(ref bits, party, schoolOf);
        return sheets;
    }
}
