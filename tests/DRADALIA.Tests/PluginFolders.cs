namespace DRADALIA.Tests;

/// <summary>Small plugin folders written by hand into a fresh temporary folder.</summary>
public sealed class PluginFolders : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dradalia-").FullName;

    /// <summary>Writes <c>{id}/plugin.json</c> and, when given, <c>{id}/records/records.json</c>; returns the plugin's folder.</summary>
    public string Write(string id, string? records = null, string manifestExtra = "")
    {
        var folder = Path.Combine(Root, id);
        Directory.CreateDirectory(Path.Combine(folder, "records"));
        File.WriteAllText(Path.Combine(folder, "plugin.json"),
            $$"""{ "id": "{{id}}", "name": "{{id}}", "version": "1"{{manifestExtra}} }""");
        if (records is not null) File.WriteAllText(Path.Combine(folder, "records", "records.json"), records);
        return folder;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
