using System.Linq;

using DRADALIA.Rom.Db;

namespace DRADALIA.Rom.Engine;

/// <summary>
/// The menu tables - which symbol a spell is written with, and the description each potion, item and spell
/// shows - and the messages the game prints that live in the code itself.
/// </summary>
public sealed record MenuTables(IReadOnlyDictionary<ItemId, int> SpellSymbols, IReadOnlyDictionary<ItemId, int> PotionDescriptions,
    IReadOnlyDictionary<ItemId, int> ItemDescriptions, IReadOnlyDictionary<ItemId, int> SpellDescriptions,
    IReadOnlyList<int> InventoryOrder, IReadOnlyList<ushort> EquipmentSlotImages, CodeMessages Messages)
{
    /// <summary>
    /// Reads them.
    /// </summary>
    public static MenuTables Read(RomImage rom)
    {
        byte[] list = rom.Table(CodeTable.SpellList).ToArray();
        int[] symbols = new int[list.Length];

        byte[] bytes = rom.Table(CodeTable.SpellSymbols).ToArray();
        bool ended = false;
        // Entries are position-symbol byte pairs, and a 0xFF position ends them. Spells never
        // named keep symbol 0, and a later pair for the same position overwrites an earlier one.
        for (int i = 0; i + 1 < bytes.Length && !ended; i += 2)
            if (bytes[i] == 0xFF) ended = true;
            else if (bytes[i] < symbols.Length) symbols[bytes[i]] = bytes[i + 1];
            else throw new InvalidDataException($"A spell symbol is for position {bytes[i]}, past the {list.Length} spells.");
        // Running out of bytes before 0xFF throws rather than keeping a partial table.
        if (!ended)
            throw new InvalidDataException("The spell symbols have no terminator.");

        // ToDictionary throws if the spell list holds the same id twice.
        Dictionary<ItemId, int> spells = Enumerable.Range(0, list.Length).ToDictionary(
            i => ItemId.Of(DbType.Spell, list[i]), i => symbols[i]);

        var inventory = Be.U16sUntilZero(rom.Table(CodeTable.InventoryOrder), 0);

        // The checked cast throws OverflowException for any image below 0 or above 65535.
        List<ushort> slots = [.. Be.S32s(rom.Table(CodeTable.EquipmentSlotImages)).Select(image => checked((ushort)image))];

        return new(spells,
            Descriptions(rom, CodeTable.PotionDescriptions), Descriptions(rom, CodeTable.ItemDescriptions),
            Descriptions(rom, CodeTable.SpellDescriptions), inventory, slots,
            new(Text(rom, CodeTable.PotionNotNow), Text(rom, CodeTable.PotionNotInTrek), Text(rom, CodeTable.ScrollNoSpell)));
    }

    /// <summary>One of the executable's messages - ASCII, nul-terminated.</summary>
    internal static string Text(RomImage rom, CodeTable table)
    {
        ReadOnlySpan<byte> bytes = rom.Table(table);
        int nul = bytes.IndexOf((byte)0);
        if (nul < 0)
            throw new InvalidDataException($"The {table} string has no terminator.");
        // ASCII decoding turns any byte above 0x7F into '?'.
        return System.Text.Encoding.ASCII.GetString(bytes[..nul]);
    }

    /// <summary>An id followed by a position, two bytes each, ended by a zero id.</summary>
    static Dictionary<ItemId, int> Descriptions(RomImage rom, CodeTable table)
    {
        byte[] bytes = rom.Table(table).ToArray();
        Dictionary<ItemId, int> result = [];
        // A zero id or the end of the table stops the read, and a trailing entry shorter than four
        // bytes is dropped. Add throws on a repeated id.
        for (int i = 0; i + 3 < bytes.Length && Be.U16(bytes, i) != 0; i += 4)
            result.Add(new(Be.U16(bytes, i)), Be.U16(bytes, i + 2));
        return result;
    }
}

/// <summary>
/// Messages the game prints that live in the executable.
/// </summary>
/// <param name="PotionNotNow">Drinking a potion when it can't be drunk.</param>
/// <param name="PotionNotInTrek">Using a potion during a trek.</param>
/// <param name="ScrollNoSpell">Casting a scroll without the spell.</param>
public sealed record CodeMessages(string PotionNotNow, string PotionNotInTrek, string ScrollNoSpell);
