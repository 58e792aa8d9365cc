using System.IO;
using System.Text.Json;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Controls;
using DRADALIA.Core.Movement;
using DRADALIA.Core.Sky;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;

namespace DRADALIA.Core;

/// <summary>
/// The player's settings, <c>settings.json</c>: sound, the window and the render, the
/// enhancements and the controls. The options screens change them in place and call
/// <see cref="Notify"/>, and whoever applies or writes them listens to <see cref="Changed"/>.
/// </summary>
public sealed class Settings
{
    public int SoundVolume { get; set; } = 100;
    public int MusicVolume { get; set; } = 100;

    public bool Fullscreen { get; set; }
    public bool Maximized { get; set; }
    /// <summary>The restored window's size; 0 until one has been chosen.</summary>
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    /// <summary>The world's lines, 240 as the original draws it; 0 renders at <see cref="RenderScale"/> of the window.</summary>
    public int WorldLines { get; set; } = 240;
    public float RenderScale { get; set; } = 1f;
    /// <summary>-1 follows the display, 0 is unlimited.</summary>
    public int FrameRateLimit { get; set; } = -1;
    public bool VSync { get; set; } = true;
    /// <summary>The multisamples, 0 for none.</summary>
    public int Antialiasing { get; set; }

    public bool ExtendedDrawDistance { get; set; }
    public float ObjectDistance { get; set; } = 1f;
    public bool NearestDetail { get; set; }
    public float PrecipitationDensity { get; set; } = 1f;
    /// <summary>The menus' lines, 240 as the original draws them.</summary>
    public int UiLines { get; set; } = 240;
    public UiFilter UiFilter { get; set; }
    public bool BriskPace { get; set; }
    public MovementMode Movement { get; set; }
    public AuraTurns SpellAuras { get; set; }
    public SkyPlacement SkyPlacement { get; set; }

    public float MouseSensitivity { get; set; } = 1f;
    public ControlBindings Controls { get; set; } = new();

    /// <summary>Raised by <see cref="Notify"/>, once a screen has changed something.</summary>
    public event Action<Settings>? Changed;

    public void Notify() => Changed?.Invoke(this);

    /// <summary>A copy whose controls are its own, and with no one listening.</summary>
    public Settings Copy()
    {
        var copy = (Settings)MemberwiseClone();
        copy.Controls = Controls.Copy();
        copy.Changed = null;
        return copy;
    }

    /// <summary>The settings in <paramref name="path"/>; the defaults where there is no file.</summary>
    public static Settings Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), PluginJson.Options) ?? new() : new();

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, PluginJson.Options) + "\n");
    }
}
