using System.Text.Json;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Tests.Plugins;

public sealed class PluginsTests : IDisposable
{
    private readonly PluginFolders _folders = new();
    private static readonly RecordId Flag1 = RecordId.Decimal("flag", 1);

    public void Dispose() => _folders.Dispose();

    private string Base() => _folders.Write("aidyn", """
        [ { "id": "aidyn:flag/1", "label": "Gate open", "initial": true },
          { "id": "aidyn:combat/0", "ally": "aidyn:entity/0x0001", "bystanders": [], "fallback": "aidyn:entity/0x0002",
            "noFlee": [], "flee": [],
            "fleeByEncounter": [ { "flag": "aidyn:flag/1", "canFlee": true }, { "flag": "aidyn:flag/2", "canFlee": true } ] } ]
        """);

    [Fact]
    public void A_plugin_folder_opens_and_its_records_read()
    {
        var plugin = Plugin.Open(Base());
        Assert.Equal("aidyn", plugin.Manifest.Id);

        var set = PluginSet.Load([plugin.Directory]);
        var flag = set.Get<FlagRecord>(Flag1);
        Assert.Equal(("Gate open", true), (flag.Label, flag.Initial));
        Assert.Null(set.TryGet<FlagRecord>(RecordId.Decimal("flag", 9)));
        Assert.True(set.Validate().IsClean);
    }

    [Fact]
    public void Later_plugins_patch_earlier_records_and_a_field_two_patch_is_a_conflict()
    {
        var first = _folders.Write("first", """
            { "patch": "aidyn:flag/1", "label": "First's gate" }
            """, """, "dependencies": ["aidyn"]""");
        var second = _folders.Write("second", """
            [ { "patch": "aidyn:flag/1", "label": "Second's gate" },
              { "patch": "aidyn:combat/0", "fleeByEncounter": [ { "flag": "aidyn:flag/2", "$remove": true }, { "flag": "aidyn:flag/3", "canFlee": false } ] } ]
            """, """, "dependencies": ["aidyn"]""");

        var set = PluginSet.Load([Base(), first, second]);

        Assert.Equal("Second's gate", set.Get<FlagRecord>(Flag1).Label);
        Assert.True(set.Get<FlagRecord>(Flag1).Initial);
        var flee = set.Singleton<CombatRecord>().FleeByEncounter;
        Assert.Equal([(Flag1, true), (RecordId.Decimal("flag", 3), false)], flee.Select(f => (f.Flag, f.CanFlee)));

        var conflict = Assert.Single(set.Conflicts);
        Assert.Equal((Flag1, "label"), (conflict.Record, conflict.Path));
        Assert.Equal(["first", "second"], conflict.Plugins);
        Assert.Equal("second", conflict.Winner);
    }

    [Fact]
    public void A_plugin_may_not_load_before_its_dependency_nor_patch_what_nobody_defined()
    {
        var mod = _folders.Write("mod", """{ "patch": "aidyn:flag/7", "label": "x" }""", """, "dependencies": ["aidyn"]""");
        Assert.Contains("needs aidyn", Assert.Throws<InvalidDataException>(() => PluginSet.Load([mod, Base()])).Message);
        Assert.Contains("which no earlier plugin defines", Assert.Throws<InvalidDataException>(() => PluginSet.Load([Base(), mod])).Message);

        var stray = _folders.Write("stray", """{ "id": "aidyn:flag/8" }""");
        Assert.Contains("only add records in its own namespace", Assert.Throws<InvalidDataException>(() => PluginSet.Load([stray])).Message);
    }

    [Fact]
    public void A_save_written_reads_back_and_a_newer_format_is_refused()
    {
        var path = Path.Combine(_folders.Root, "saves", "one.json");
        var save = new SaveGame
        {
            Label = "Before the gate",
            PlayTime = 3600,
            Plugins = [new SavedPlugin("aidyn", "1")],
            Place = new SavePlace(RecordId.Decimal("mapset", 2), "3_4", new(1, 2, 3), new(0, 1)),
            Flags = [Flag1],
        };
        SaveFile.Write(path, save);

        var back = SaveFile.Read(path);
        Assert.Equal((save.Label, save.PlayTime, save.Place), (back.Label, back.PlayTime, back.Place));
        Assert.Equal(save.Flags, back.Flags);
        Assert.Equal(save.Plugins, back.Plugins);

        Assert.Throws<InvalidDataException>(() => SaveFile.Parse("""{ "format": 2 }"""));
    }

    [Fact]
    public void A_font_written_as_the_importer_writes_records_reads_back_with_every_glyph()
    {
        var font = new FontRecord(RecordId.Decimal("font", 0), RecordId.Hex("image", 1), 1, 3, 8, 8, [8, 8, 8],
            new Dictionary<string, int> { ["!"] = 0, ["A"] = 1, ["a"] = 2 });
        var folder = _folders.Write("aidyn");
        File.WriteAllBytes(Path.Combine(folder, "records", "fonts.json"), JsonSerializer.SerializeToUtf8Bytes(new[] { font }, PluginJson.Options));

        var glyphs = PluginSet.Load([folder]).Get<FontRecord>(font.Id).Glyphs;
        Assert.Equal(font.Glyphs.OrderBy(g => g.Value), glyphs.OrderBy(g => g.Value));
    }

    [Fact]
    public void Diagnose_names_a_missing_an_unreadable_and_an_out_of_date_import()
    {
        var plugins = Path.Combine(_folders.Root, "plugins");
        Assert.Contains("hasn't been imported", BasePlugin.Diagnose(plugins));

        var folder = Path.Combine(plugins, BasePlugin.Folder);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "plugin.json"), "{ not json");
        Assert.Contains("can't be read", BasePlugin.Diagnose(plugins));

        string manifest(int importer) => $$"""{ "id": "aidyn", "name": "Aidyn", "version": "1", "import": { "importer": {{importer}}, "rom": "x", "romVersion": "1.0" } }""";
        File.WriteAllText(Path.Combine(folder, "plugin.json"), manifest(BasePlugin.ImporterVersion - 1));
        Assert.Contains("out of date", BasePlugin.Diagnose(plugins));

        File.WriteAllText(Path.Combine(folder, "plugin.json"), manifest(BasePlugin.ImporterVersion));
        Assert.Null(BasePlugin.Diagnose(plugins));
    }
}
