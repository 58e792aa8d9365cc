using System.IO;
using System.Numerics;
using System.Text.Json;

namespace DRADALIA.Plugins.Saves;

/// <summary>
/// The weather outside this scene.
/// </summary>
public sealed record SaveWeather(
    /// <summary>The clear effect — a sandstorm, an eclipse.</summary>
    string Kind,
    /// <summary>The falling kind that is dying out.</summary>
    string Precipitation,
    float Intensity,
    /// <summary>Fog density of the area the player is in.</summary>
    float Fog,
    /// <summary>Storm drift; zero outside a storm.</summary>
    float Storm,
    Vector3 Wind,
    /// <summary>The kind of the kind passing across — rain, running off along the slope.</summary>
    string Falling,
    /// <summary>Its intensity, dying out with it.</summary>
    float FallIntensity,
    /// <summary>Time left in the fog the area the player just left had laid.</summary>
    float FogTime);

/// <summary>A save on disk, and the rules for reading one.</summary>
public static class SaveFile
{
    /// <summary>The file suffix this plugin saves under; always JSON, so they stay readable and diffable.</summary>
    public const string Extension = ".json";

    public static SaveGame Read(string path)
        => Parse(File.ReadAllText(path));

    public static SaveGame Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, so that case is reported as an empty
        // save.
        var save = JsonSerializer.Deserialize<SaveGame>(json, PluginJson.Options)
            ?? throw new JsonException("The save is empty.");

        // Only formats up to 1 load; a newer file stops here instead of being read as format 1.
        if (save.Format > 1)
            throw new InvalidDataException(
                $"The save's format is {save.Format}, newer than this version reads (1).");
        return save;
    }

    public static string Serialize(SaveGame save) => JsonSerializer.Serialize(save, PluginJson.Options);

    public static void Write(string path, SaveGame save)
    {
        // The full path keeps a bare file name from giving an empty directory, which
        // CreateDirectory rejects.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null) Directory.CreateDirectory(directory);
        // Overwrites any existing file, which ends with a newline.
        File.WriteAllText(path, Serialize(save) + "\n");
    }
}
