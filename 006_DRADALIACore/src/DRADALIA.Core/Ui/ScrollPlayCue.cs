namespace DRADALIA.Core.Ui;

/// <summary>Start the scroll transition <see cref="Cue"/>.</summary>
public sealed record ScrollPlayCue(ScrollCue Cue) : PauseMenuCue;
