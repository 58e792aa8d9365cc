using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Rom.Rig;

namespace DRADALIA.Tests.Rom;

public sealed class SaveTests : IDisposable
{
    private readonly PluginFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    [Fact]
    public void A_pak_save_note_encodes_and_decodes_back_through_a_controller_pak()
    {
        // Alaron has no school, so his sheet carries the padding; the kept Naming mage doesn't.
        static MagicSchool SchoolOf(int entity) => entity == 0x243 ? MagicSchool.Naming : MagicSchool.None;
        int[] stats = [3, 9, 12, 15, 20, 40, 6];
        PakItem?[] gear = new PakItem?[12];
        gear[2] = new PakItem(0x0B02, 0, PakItem.MakeStatMod(5, -4));
        var alaron = new PakSheet(0x23F, 5000, 120, stats, stats, [.. Enumerable.Range(0, 18).Select(i => i % 16)],
            new PakItem(0x0501, 0), null!, new PakItem(0x0703, 7), gear!, [.. Enumerable.Repeat(2, 10)], [.. Enumerable.Repeat(0, 13)],
            [new PakEffect(3, 12, 4, true, 900), .. new PakEffect?[14]]!, [new PakPotion(4, 2, 60), .. new PakPotion?[6]]!);
        var kept = alaron with { Entity = 0x243, Effects = [], Potions = [] };
        var save = new PakSave
        {
            PlayTime = 3600, Clock = 777, Gold = 250, Portraits = [0x23F, 0, 0, 0], Name = "ALARON", AlaronName = "Alaron",
            Place = new PakPlace(new(1, 2, 3), new(0, 1), new(1, 4.3f, -2), 2, 3, 10),
            Weather = new PakWeather(500, 100, 0, 1),
            Chart = PakChart.Of([new CheckpointMemory(4, 10, 3, 1, 2, 1, 77)]),
            Flags = new HashSet<int> { 1, 7, 5000 }, Minimaps = new HashSet<int> { 0, 9 },
            Party = [alaron, null, null, null], Kept = [null, kept, null, null, null],
            AlaronSpells = [.. Enumerable.Range(0, 39).Select(i => i % 11)],
            Inventory = [new PakStack(3, new PakItem(0x1001, 0)), .. Enumerable.Repeat(new PakStack(0, null!), 127)],
            Reserved = [.. Enumerable.Range(0, 80).Select(i => i == 5 ? 2 : 0)],
            KeyGear = [null, new PakItem(0x1203, 1), .. new PakItem?[11]],
        };
        var image = new byte[ControllerPak.Size];
        for (int page = 5; page < 128; page++) image[0x100 + page * 2 + 1] = 3; // a formatted pak: every page free
        var pak = new ControllerPak(image);

        pak.WriteNote(PakSaves.Game, PakSaves.Company, FontText.Encode(PakSaves.NoteName, 16), FontText.Encode("A", 4), save.Encode(SchoolOf));

        var note = Assert.Single(pak.Notes);
        Assert.Equal(("NAYE", "CHRONICLES.A"), (note.Game, note.Label));
        var decoded = PakSave.Decode(pak.ReadNote(note), SchoolOf);
        Assert.Equal(JsonSerializer.Serialize(save), JsonSerializer.Serialize(decoded));
    }

    // RDRAM as the console holds it, big-endian, at KSEG0 addresses.
    private sealed class Ram
    {
        public readonly byte[] Bytes = new byte[8 << 20];
        public void Word(uint at, uint value) => BinaryPrimitives.WriteUInt32BigEndian(Bytes.AsSpan((int)(at & 0x7F_FFFF)), value);
        public void Half(uint at, int value) => BinaryPrimitives.WriteUInt16BigEndian(Bytes.AsSpan((int)(at & 0x7F_FFFF)), (ushort)value);
        public void Byte(uint at, int value) => Bytes[at & 0x7F_FFFF] = (byte)value;
        public void Float(uint at, float value) => BinaryPrimitives.WriteSingleBigEndian(Bytes.AsSpan((int)(at & 0x7F_FFFF)), value);
    }

    [Fact]
    public void An_ares_checkpoint_reads_and_becomes_a_save()
    {
        var ram = new Ram();
        // The flag table: its header, then 5,627 eight-byte entries with the value at +6.
        const uint funnel = 0x8010_0000;
        ram.Half(funnel, 0x15FB);
        ram.Half(funnel + 4, 0x1389);
        ram.Word(funnel + 8, funnel + 32);
        ram.Word(funnel + 12, funnel + 32 + 5627 * 8);
        foreach (int flag in new[] { 1, 7 }) ram.Byte(funnel + 32 + (uint)flag * 8 + 6, 1);

        // The first known build's globals, party, terrain and chart.
        const uint globals = 0x800d8088, party = 0x8020_0000, sheet = 0x8020_0100, terrain = 0x8020_3000;
        ram.Word(0x800d9684, party);
        ram.Word(party, sheet);
        ram.Byte(party + 36, 1);
        ram.Word(party + 16, 0x8020_1000);
        ram.Word(party + 20, 250);
        ram.Half(0x8020_1000 + 4, 0x1001);
        ram.Word(0x8020_1000 + 4 + 20, 3);
        ram.Half(sheet, 0x23F);
        (uint sheets, uint stats, uint skills) = (0x8020_0200, 0x8020_0300, 0x8020_0400);
        ram.Word(sheet + 20, sheets);
        ram.Word(sheet + 24, stats);
        ram.Word(sheet + 28, skills);
        ram.Word(sheets + 4, 5000);
        for (int i = 0; i < 7; i++) { ram.Byte(stats + (uint)i, 10 + i); ram.Byte(stats + 7 + (uint)i, 20 + i); }
        for (int i = 0; i < 24; i++) ram.Byte(skills + (uint)i, i == 2 ? 4 : 0xFF);
        ram.Word(0x800e303c, terrain);
        ram.Word(terrain + 32, 777);
        ram.Word(terrain + 52, 3600);
        ram.Byte(terrain + 4, 2);
        ram.Byte(terrain + 6, 1);
        ram.Half(globals + 908, 3);
        ram.Half(globals + 882, 1);
        ram.Half(globals + 884, 2);
        ram.Float(globals + 4068, 5);
        ram.Float(globals + 4068 + 16, 1);
        const uint chart = 0x800e0a74;
        ram.Half(chart, 4);
        byte[] entry = [1, 10, 3, 1, 2, 1]; // used, lifetime, map set, row, column, kind (opened)
        entry.CopyTo(ram.Bytes, (int)(chart & 0x7F_FFFF) + 2);
        ram.Word(chart + 8, 1);

        var checkpoint = AresCheckpoint.FromRdram(ram.Bytes);
        _folders.Write("aidyn", """
            [ { "id": "aidyn:mapset/3", "label": "Cave", "cellSize": 32,
                "chunks": [ { "row": 1, "column": 2, "scene": null, "altScene": null, "map": "aidyn:map/0x0010", "terrain": 0 } ] } ]
            """);
        var plugins = PluginSet.Load([Path.Combine(_folders.Root, "aidyn")]);

        var save = CheckpointSave.Convert(checkpoint, plugins, "cave");

        Assert.Equal((3600u, 777u, "cave"), (save.PlayTime, save.Time, save.Label));
        Assert.Equal((RecordId.Decimal("mapset", 3), "A02", new Vector3(5, 0, 0), new Vector2(0, -1)),
            (save.Place!.MapSet, save.Place.Chunk, save.Place.Position, save.Place.Heading));
        Assert.Equal([RecordId.Decimal("flag", 7)], save.Flags);
        var alaron = Assert.Single(save.Party.Members);
        Assert.Equal((RecordId.Hex("entity", 0x23F), 5000u, 12, 23, 4), (alaron.Entity, alaron.TotalExp, alaron.Trained.Dexterity,
            alaron.Current.Endurance, alaron.Skills.Healer));
        Assert.Null(alaron.Skills.Alchemist);
        Assert.Equal((250u, 3), (save.Party.Gold, Assert.Single(save.Party.Inventory).Quantity));
        var memory = Assert.Single(save.Memories);
        Assert.Equal(("aidyn:voxel/0x0010/4", "Opened", 1, 10), (memory.MapObject.ToString(), memory.Kind, memory.Value, memory.Lifetime));
        Assert.Equal(("Precipitation", "Rain"), (save.Weather!.Kind, save.Weather.Precipitation));
    }
}
