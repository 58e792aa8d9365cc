namespace DRADALIA.Core.Controls;

/// <summary>How one HBRebound binding is shown — and a name for one, since the window accepts either.
///
/// <para>    <c>Key:Up</c> is what you want written and not what you want to see.  This is the one
///   translation every formatter asks for.  A binding of a kind the tables don't know shows as
///   itself rather than failing.</para>
/// </summary>
public static class Binding
{
    /// <summary>The device a binding belongs to, or <c>null</c> if it isn't one this build knows.</summary>
    public static ControlDevice? DeviceOf(string binding)
    {
        (string kind, string name) = Split(binding);
        switch (kind)
        {
            case "Key" when name.Length > 0 && name.All(char.IsAsciiLetterOrDigit):
                return ControlDevice.Keyboard;
            case "Mouse" when MouseNames.ContainsKey(name):
                return ControlDevice.Keyboard;
            case "Joy" when JoyNames.ContainsKey(name):
                return ControlDevice.Controller;
            case "Axis" when AxisNames.ContainsKey(name):
                return ControlDevice.Controller;
            case "Source":
                return InputSource.Find(binding)?.Device;
            default:
                return null;
        }
    }

    /// <summary>Whether the binding is one of a kind this build knows.</summary>
    public static bool IsValid(string binding) => DeviceOf(binding) is not null;

    public static bool IsSource(string binding) => binding.StartsWith("Source:", StringComparison.Ordinal);

    /// <summary>What the player sees for one binding.</summary>
    public static string Name(string binding)
    {
        (string kind, string name) = Split(binding);
        return kind switch
        {
            "Mouse" => MouseNames.GetValueOrDefault(name, name),
            "Joy" => JoyNames.GetValueOrDefault(name, name),
            "Axis" => AxisNames.GetValueOrDefault(name, name),
            "Key" => KeyName(name),
            "Source" => InputSource.Find(binding)?.Label ?? binding,
            _ => binding,
        };
    }

    /// <summary>A list of bindings as one line; the two sticks together read as one.</summary>
    public static string Describe(IEnumerable<string> bindings)
    {
        List<string> list = [.. bindings];
        if (list.Count == 0)
            return "None";
        List<string> names = [];
        foreach (string b in list)
        {
            if (b == InputSource.RightStick && list.Contains(InputSource.LeftStick))
                continue;
            names.Add(b == InputSource.LeftStick && list.Contains(InputSource.RightStick) ? "Both Sticks" : Name(b));
        }
        return string.Join(", ", names);
    }

    // Mouse buttons are never spelled with the name HBRebound uses for the key, so they have
    // to be translated rather than capitalised — and "Motion", the axes with no buttons, has
    // to be a sensible noun rather than a direction that isn't there.
    private static readonly Dictionary<string, string> MouseNames = new()
    {
        ["Left"] = "Left Click", ["Right"] = "Right Click", ["Middle"] = "Middle Click",
        ["X1"] = "Mouse 4", ["X2"] = "Mouse 5",
        ["WheelUp"] = "Wheel Up", ["WheelDown"] = "Wheel Down",
        ["Motion"] = "Mouse",
    };

    // Joypads call the same controls by one spelling across every pad ever made: the face buttons
    // by their letter, the shoulders and stick clicks by what HBRebound calls them.
    private static readonly Dictionary<string, string> JoyNames = new()
    {
        ["A"] = "A", ["B"] = "B", ["X"] = "X", ["Y"] = "Y",
        ["LB"] = "LB", ["RB"] = "RB", ["LS"] = "LS", ["RS"] = "RS",
        ["Start"] = "Start", ["View"] = "View",["Guide"] = "Guide",
        ["DPadUp"] = "D-Pad Up", ["DPadDown"] = "D-Pad Down",
        ["DPadLeft"] = "D-Pad Left", ["DPadRight"] = "D-Pad Right",
    };

    // A controller's axes carry a sign, and the sign is the direction — X-negative is left.
    // The left and right triggers are on the axes too, since that is where every gamepad API reports them.
    private static readonly Dictionary<string, string> AxisNames = new()
    {
        ["LeftX-"] = "Left Stick Left", ["LeftX+"] = "Left Stick Right",
        ["LeftY-"] = "Left Stick Up", ["LeftY+"] = "Left Stick Down",
        ["RightX-"] = "Right Stick Left", ["RightX+"] = "Right Stick Right",
        ["RightY-"] = "Right Stick Up", ["RightY+"] = "Right Stick Down",
        ["LeftTrigger+"] = "LT", ["RightTrigger+"] = "RT",
    };

    // A key's name is how it is printed on the key.  Anything this table doesn't know is
    // spelled out from its name.
    private static readonly Dictionary<string, string> KeyNames = new()
    {
        ["Up"] = "Up Arrow", ["Down"] = "Down Arrow", ["Left"] = "Left Arrow", ["Right"] = "Right Arrow",
        ["Pageup"] = "Page Up", ["Pagedown"] = "Page Down", ["Capslock"] = "Caps Lock",
        ["Numlock"] = "Num Lock", ["Scrolllock"] = "Scroll Lock", ["Quoteleft"] = "`",
        ["Apostrophe"] = "'", ["Minus"] = "-", ["Equal"] = "=",
        ["Bracketleft"] = "[", ["Bracketright"] = "]", ["Backslash"] = @"\", ["Semicolon"] = ";",
        ["Comma"] = ",", ["Period"] = ".", ["Slash"] = "/",
        ["KpMultiply"] = "Keypad *", ["KpDivide"] = "Keypad /", ["KpSubtract"] = "Keypad -",
        ["KpAdd"] = "Keypad +", ["KpPeriod"] = "Keypad .", ["KpEnter"] = "Keypad Enter",
    };

    /// <summary>Bindings that can't be given to a control.</summary>
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(
    [
        "Key:F3",
        "Key:F5", "Key:F6", "Key:F7", "Key:F8",
        "Key:F9", "Key:F10", "Key:F11",
    ]);

    public static IEnumerable<string> Inputs(string binding) =>
        IsSource(binding) ? InputSource.Find(binding)?.Inputs ?? [] : [binding];

    private static string KeyName(string key)
    {
        if (KeyNames.TryGetValue(key, out string? name))
            return name;
        if (key.Length == 4 && key.StartsWith("Key", StringComparison.Ordinal) && char.IsAsciiDigit(key[3]))
            return key[3..];
        if (key.Length == 3 && key.StartsWith("Kp", StringComparison.Ordinal) && char.IsAsciiDigit(key[2]))
            return $"Keypad {key[2]}";
        return string.Concat(key.Select((c, i) => i > 0 && char.IsUpper(c) ? $" {c}" : c.ToString()));
    }

    private static (string Kind, string Name) Split(string binding)
    {
        int colon = binding.IndexOf(':');
        return colon > 0 ? (binding[..colon], binding[(colon + 1)..]) : ("", binding);
    }
}
