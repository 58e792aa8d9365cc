namespace DRADALIA.Core.Scripts;

/// <summary>Play a recorded sound.</summary>
public sealed record SoundCue(ScriptSound Sound, int Index = 0) : ScriptCue;

/// <summary>Fade the song out.</summary>
public sealed record FadeOutCue : ScriptCue;
