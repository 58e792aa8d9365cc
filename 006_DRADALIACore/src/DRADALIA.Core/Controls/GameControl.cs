namespace DRADALIA.Core.Controls;

using DRADALIA.Core.Ui;

/// <summary>One of the game's controls - its label, the situations it lives in, how it reads its inputs and the inputs it ships with on each device.</summary>
public sealed record GameControl(string Id, string Label, Situation Heading, Situation LiveIn, ControlKind Kind, MenuAction? Press, MenuAction? Release, bool Essential, IReadOnlyList<string> Keyboard, IReadOnlyList<string> Controller, IReadOnlyList<string>? Allowed = null)
{
    public IReadOnlyList<string> Defaults(ControlDevice device) => device == ControlDevice.Keyboard ? Keyboard : Controller;

    /// <summary>The sources a Sources control may be bound to on this device.</summary>
    public IEnumerable<string> AllowedOn(ControlDevice device) => (Allowed ?? []).Where(source => InputSource.Find(source) is { } s && s.Device == device);
}
