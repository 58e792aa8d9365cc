using DRADALIA.Core.Audio;

namespace DRADALIA.Core.Ui;

/// <summary>Fire the menu one-shot <see cref="Sound"/>.</summary>
public sealed record MenuSoundCue(OneShot Sound) : PauseMenuCue;
