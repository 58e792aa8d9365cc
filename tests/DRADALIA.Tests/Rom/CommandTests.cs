using System.Security.Cryptography;
using DRADALIA.Cli;
using DRADALIA.Plugins;

namespace DRADALIA.Tests.Rom;

public sealed class CommandTests : IDisposable
{
    private readonly PluginFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    private (int Code, string Output, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        int code = Program.Run(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    [Fact]
    public void Import_refuses_an_N64_rom_that_is_not_NA_1_0_and_names_its_SHA1()
    {
        var rom = new byte[0x1000];
        byte[] magic = [0x80, 0x37, 0x12, 0x40];
        magic.CopyTo(rom, 0);
        "NOT THE GAME"u8.CopyTo(rom.AsSpan(0x20));
        var path = Path.Combine(_folders.Root, "other.z64");
        File.WriteAllBytes(path, rom);

        var (code, _, error) = Run("import", path, "--data", Path.Combine(_folders.Root, "plugins"));

        Assert.Equal(1, code);
        Assert.Contains(Convert.ToHexStringLower(SHA1.HashData(rom)), error);
        Assert.Contains("NOT THE GAME", error);
        Assert.False(Directory.Exists(Path.Combine(_folders.Root, "plugins")));
    }

    [Fact]
    public void Conflicts_refuses_an_out_of_date_import_and_lists_the_field_two_plugins_patch()
    {
        var imported = Path.Combine(_folders.Root, BasePlugin.Folder);
        Directory.Move(_folders.Write("aidyn", """[ { "id": "aidyn:flag/1", "label": "Gate open", "initial": true } ]"""), imported);
        void Stamp(int importer) => File.WriteAllText(Path.Combine(imported, "plugin.json"),
            $$"""{ "id": "aidyn", "name": "aidyn", "version": "1", "import": { "importer": {{importer}}, "rom": "x", "romVersion": "1.0" } }""");
        foreach (var id in new[] { "first", "second" })
            _folders.Write(id, $$"""{ "patch": "aidyn:flag/1", "label": "{{id}}'s gate" }""", """, "dependencies": ["aidyn"]""");

        Stamp(BasePlugin.ImporterVersion - 1);
        var (refused, _, error) = Run("conflicts", "--data", _folders.Root);
        Assert.Equal(1, refused);
        Assert.Contains("out of date", error);

        Stamp(BasePlugin.ImporterVersion);
        var (code, output, _) = Run("conflicts", "--data", _folders.Root);
        Assert.Equal(0, code);
        Assert.Equal("aidyn:flag/1 label: first, second (second wins)", output.Trim());
    }
}
