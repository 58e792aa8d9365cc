using DRADALIA.Plugins;

namespace DRADALIA.Tests.Plugins;

public sealed class PluginCatalogTests : IDisposable
{
    private readonly PluginFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    [Fact]
    public void The_catalog_lists_records_and_assets_finds_them_and_knows_what_refers_to_each()
    {
        var folder = _folders.Write("aidyn", """
            [ { "id": "aidyn:flag/1", "label": "Gate open" },
              { "id": "aidyn:flag/2", "label": "Both", "formula": { "kind": "logic", "op": "and", "operand": 0, "inputs": ["aidyn:flag/1", "aidyn:flag/3"] } } ]
            """);
        var image = Path.Combine(folder, "assets", "aidyn", "image", "0x00A1.png");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        File.WriteAllBytes(image, [0]);

        var catalog = PluginCatalog.Build(PluginSet.Load([folder]));

        Assert.Equal(["aidyn:flag/1", "aidyn:flag/2", "aidyn:image/0x00A1"], catalog.Entries.Select(e => e.Id.ToString()));
        Assert.Equal(["flag", "image"], catalog.Types);
        Assert.Equal("Gate open", catalog.Find(RecordId.Decimal("flag", 1))!.Summary);
        var picture = catalog.Find(RecordId.Parse("aidyn:image/0x00A1"))!;
        Assert.Equal((0xA1, image), (picture.Borg, picture.Asset("png")!.Path));
        Assert.Null(catalog.Find(RecordId.Decimal("flag", 3)));

        var reference = Assert.Single(catalog.ReferencesTo(RecordId.Decimal("flag", 1)));
        Assert.Equal((RecordId.Decimal("flag", 2), "formula.inputs[0]"), (reference.From, reference.Path));
        Assert.Single(catalog.ReferencesTo(RecordId.Decimal("flag", 3)));
        Assert.Empty(catalog.ReferencesTo(RecordId.Decimal("flag", 2)));
    }
}
