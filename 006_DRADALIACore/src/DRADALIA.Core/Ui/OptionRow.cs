
namespace DRADALIA.Core.Ui;

/// <summary>
/// One row of an option screen: a label, the value it holds, and how to change it. A <see cref="Choice"/>
/// cycles its <see cref="Values"/>; a <see cref="Slider"/> steps through a 0–100 range. One row type serves
/// every screen, so each screen is just a list of these and its drawing and stepping code is written once
/// rather than copied per screen.
/// </summary>
public sealed record OptionRow(
    string Label,
    OptionKind Kind,
    Func<int> Get,
    Action<int> Set,
    IReadOnlyList<string> Values,
    OptionLink? Link = null,
    bool GapBefore = false,
    Func<string>? Shown = null,
    string? Control = null,
    string? Heading = null)
{
    /// <summary>How many values the control steps through — 101 for a 0–100 slider, else one per value.</summary>
    public int Steps => Kind == OptionKind.Volume ? 101 : Values.Count;

    /// <summary>The value the row holds right now.</summary>
    public int Value => Get();

    /// <summary>
    /// What the value reads as — the name for a choice the screen names itself, otherwise whatever
    /// <see cref="Shown"/> gives, or null when there is none.
    /// </summary>
    public string? ValueName => Kind == OptionKind.Choice && Values.Count > 0
        ? Values[Math.Clamp(Value, 0, Values.Count - 1)]
        : Shown?.Invoke();
}
