namespace DRADALIA.Core;

/// <summary>What of the settings the running game reads: the volumes, 0 to 100, and the pace
/// the battles play the computer's turns at.</summary>
public sealed record SessionSettings(int SoundVolume, int MusicVolume, float Pace)
{
    /// <summary>The pace a brisk game plays the computer's turns at.</summary>
    public const float BriskPace = 2f;

    /// <summary>As the original plays.</summary>
    public static SessionSettings Original { get; } = new(100, 100, 1f);

    public static SessionSettings From(Settings settings) =>
        new(settings.SoundVolume, settings.MusicVolume, settings.BriskPace ? BriskPace : 1f);
}
