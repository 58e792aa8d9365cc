using DRADALIA.Core.Controls;

namespace DRADALIA.Core.Ui;

/// <summary>The options screen waiting for a key or button for <paramref name="Control"/> on
/// <paramref name="Device"/>; given up once <paramref name="TicksLeft"/> runs out.</summary>
public sealed record ControlPrompt(string Control, ControlDevice Device, int TicksLeft);
