namespace DRADALIA.Core.Controls;

/// <summary>One thing the stick can do, of the kind the in-game Bindings window offers to swap.
///
/// <para>    The window lets you put each of the game's hardcoded controls —
///   Step, Turn, Sprint — on the bindings of your choosing.  An input source is what you put
///   there: either one specific key or button, written the way HBRebound writes them (<c>Key:W</c>,
///   <c>Axis:LeftX+</c>, <c>Source:WASD</c>), or one of a fixed handful of <em>names</em> for a
///   whole cluster at once.  The names resolve to a list of bindings before the engine compiles
///   them (a device lets you push three at once, and all of them do the action).
///   A literal binding compiles to exactly itself, otherwise everything would change.</para>
/// </summary>
public sealed record InputSource(string Id, ControlDevice Device, string Label,
    IReadOnlyList<string> Directions)
{
    // The names These bindings are tagged with, so every question about them — either device, which
    // slots hold directional input there — answers the same way everywhere.  A literal binding is a
    // name that resolves to itself: One command compiles the same whether you pass it the word
    // "Key:W" or that single binding, so the literals and the named clusters speak one language, and
    // the window can swap any of them without caring which it was given.
    public const string Wasd = "Source:WASD";
    public const string Arrows = "Source:Arrows";
    public const string Mouse = "Source:Mouse";
    public const string LeftStick = "Source:LeftStick";
    public const string RightStick = "Source:RightStick";
    public const string DPad = "Source:DPad";
    /// <summary>What a source without directions compiles to.</summary>
    public const string MouseMotion = "Mouse:Motion";

    /// <summary>Every named cluster, in the order the Bindings window lists them.</summary>
    public static readonly IReadOnlyList<InputSource> All =
    [
        // Directions in the order the slot uses — up, down, left, right.
        new(Wasd, ControlDevice.Keyboard, "WASD", ["Key:W", "Key:S", "Key:A", "Key:D"]),
        new(Arrows, ControlDevice.Keyboard, "Arrows", ["Key:Up", "Key:Down", "Key:Left", "Key:Right"]),
        new(Mouse, ControlDevice.Keyboard, "Mouse", []),
        new(LeftStick, ControlDevice.Controller, "Left Stick",
            ["Axis:LeftY-", "Axis:LeftY+", "Axis:LeftX-", "Axis:LeftX+"]),
        new(RightStick, ControlDevice.Controller, "Right Stick",
            ["Axis:RightY-", "Axis:RightY+", "Axis:RightX-", "Axis:RightX+"]),
        new(DPad, ControlDevice.Controller, "D-Pad",
            ["Joy:DPadUp", "Joy:DPadDown", "Joy:DPadLeft", "Joy:DPadRight"]),
    ];

    /// <summary>The source with this id, or <c>null</c> if there is none.
    /// Matched exactly — there is no fuzzy resolving of what someone typed in an ini.</summary>
    public static InputSource? Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>What this slot's compiled command carries.  Something without directions is acted on
    /// by the mouse, so its command names no direction at all; it carries
    /// <see cref="MouseMotion"/> instead, so the command is never empty.</summary>
    public IReadOnlyList<string> Inputs => Directions.Count > 0 ? Directions : [MouseMotion];
}
