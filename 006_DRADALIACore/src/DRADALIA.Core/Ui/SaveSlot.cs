using System.IO;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core.Ui;

/// <summary>One save on disk: its file, when it was written, the screenshot beside it and what it
/// holds (null where it cannot be read).</summary>
public sealed record SaveSlot(string Path, DateTime Written, string? Screenshot, SaveGame? Game)
{
    /// <summary>The saves in <paramref name="folder"/>, the newest first.</summary>
    public static IReadOnlyList<SaveSlot> List(string folder) =>
        !Directory.Exists(folder) ? []
        : [.. Directory.GetFiles(folder, "*" + SaveFile.Extension).Select(Of).OrderByDescending(s => s.Written)];

    public static SaveSlot Of(string path)
    {
        string png = System.IO.Path.ChangeExtension(path, ".png");
        SaveGame? game;
        try { game = SaveFile.Read(path); }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException or UnauthorizedAccessException)
        {
            game = null;
        }
        return new(path, File.GetLastWriteTimeUtc(path), File.Exists(png) ? png : null, game);
    }
}
