/*
 * Converts the stored control bindings into Godot InputMap actions, and converts captured input
 * back into binding names. Apply recreates each listed action with a shared deadzone and clears
 * its events. It then adds events for the button controls and, direction by direction, for the
 * sources bound to move, camera, menu cursor and battle target. Event parses a "Prefix:Name"
 * binding into an input event, and Of builds that string from an event. Both use the same three
 * name tables, so a name Of produces is one Event can parse.
 */
using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Controls;
using Godot;

namespace DRADALIA.Game;

public static class InputBindings
{
  /// <summary>
  /// Given to every action in Apply, so an axis event counts as pressing its action only past this
  /// value.
  /// </summary>
  private const float Deadzone = 0.1f;

  public static readonly string[] Move = ["move_forward", "move_back", "move_left", "move_right"];
  public static readonly string[] Steer = ["steer_forward", "steer_back", "steer_left", "steer_right"];
  public static readonly string[] Look = ["look_up", "look_down", "look_left", "look_right"];
  public static readonly string[] Menu = ["menu_up", "menu_down", "menu_left", "menu_right"];
  public static readonly string[] Target = ["target_up", "target_down", "target_left", "target_right"];
  /// <summary>
  /// Each direction group lists forward/up, back/down, left, right; AddSources maps a source's
  /// direction i to the group's action i, so that order has to match.
  /// </summary>
  public static readonly string[] Actions = [
    ..GameControls.All.Where(c => c.Kind == ControlKind.Button).Select(c => c.Id),
    ..Move, ..Steer, ..Look, ..Menu, ..Target];

  /// <summary>
  /// Mouse look is on when the camera binding includes the mouse source.
  /// </summary>
  public static bool MouseLook(ControlBindings bindings) => bindings.Get("camera").Contains("Source:Mouse");

  public static void Apply(ControlBindings bindings)
  {
    foreach (var action in Actions)
    {
      // Actions are created only the first time and cleared on every call, so applying again
      // replaces their events rather than adding to them.
      if (!InputMap.HasAction(action)) InputMap.AddAction(action, Deadzone);
      InputMap.ActionEraseEvents(action);
    }
    foreach (var control in GameControls.All.Where(c => c.Kind == ControlKind.Button))
      foreach (var event_ in bindings.Get(control.Id))
        Add(control.Id, event_);
    var move = bindings.Get("move");
    var camera = bindings.Get("camera");
    // A source bound to both move and camera goes only to Steer. For example, with move = {stick}
    // and camera = {stick, mouse}, the stick feeds Steer, the mouse feeds Look and Move gets
    // nothing.
    AddSources(Move, move.Except(camera));
    AddSources(Steer, move.Intersect(camera));
    AddSources(Look, camera.Except(move));
    AddSources(Menu, bindings.Get("menu_cursor"));
    AddSources(Target, bindings.Get("battle_target"));
  }

  private static void AddSources(string[] actions, IEnumerable<string> sources)
  {
    // OfType drops names that Find does not resolve to an InputSource.
    foreach (var source in sources.Select(InputSource.Find).OfType<InputSource>())
      for (var i = 0; i < source.Directions.Count; i++) Add(actions[i], source.Directions[i]);
  }

  private static void Add(string action, string binding)
  {
    // Bindings that Event cannot parse are skipped silently.
    if (Event(binding) is { } event_) InputMap.ActionAddEvent(action, event_);
  }

  /// Axis bindings need no deadzone of their own: the action's deadzone does the thresholding.
  public static InputEvent? Event(string binding)
  {
    // Splits at the first colon, so "Axis:LeftX-" gives prefix "Axis" and name "LeftX-". A string
    // with no colon binds nothing.
    var colon = binding.IndexOf(':');
    if (colon < 0) return null;
    var name = binding[(colon + 1)..];
    switch (binding[..colon])
    {
      // Key.None is refused even when the name parses.
      case "Key" when System.Enum.TryParse(name, out Key key) && key != Key.None:
        return new InputEventKey { PhysicalKeycode = key };
      case "Mouse" when MouseButtons.TryGetValue(name, out var mouse):
        return new InputEventMouseButton { ButtonIndex = mouse };
      case "Joy" when Buttons.TryGetValue(name, out var button):
        return new InputEventJoypadButton { ButtonIndex = button };
      // The last character is the sign: "LeftX-" looks up LeftX with value -1, and any other last
      // character gives +1. A one-character name has no axis part and is rejected.
      case "Axis" when name.Length > 1 && Axes.TryGetValue(name[..^1], out var axis):
        return new InputEventJoypadMotion { Axis = axis, AxisValue = name[^1] == '-' ? -1 : 1 };
    }
    return null;
  }

  /// How far an axis has to travel before the capture takes it as the player's input.
  /// It is more than the action deadzone: this is a decision to bind it, not sampling it.
  private const float AxisToBind = 0.6f;

  /// Whatever input [e] is, named as it is bound. Triggers rest at -1 and only ever mean
  /// "pulled", so a negative trigger press isn't one.
  public static string? Of(InputEvent e) => e switch
  {
    InputEventKey { Pressed: true, Echo: false } key =>
      "Key:" + (key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode),
    InputEventMouseButton { Pressed: true } mouse =>
      MouseButtons.FirstOrDefault(p => p.Value == mouse.ButtonIndex).Key is { } b ? $"Mouse:{b}" : null,
    InputEventJoypadButton { Pressed: true } button =>
      Buttons.FirstOrDefault(p => p.Value == button.ButtonIndex).Key is { } b ? $"Joy:{b}" : null,
    InputEventJoypadMotion motion when System.Math.Abs(motion.AxisValue) >= AxisToBind =>
      Axes.FirstOrDefault(p => p.Value == motion.Axis).Key is { } a && (motion.AxisValue > 0 || !a.EndsWith("Trigger", System.StringComparison.Ordinal))
        ? $"Axis:{a}{(motion.AxisValue < 0 ? '-' : '+')}" : null,
    _ => null,
  };

  /// <summary>
  /// Event looks names up here, and Of searches by value and takes the first matching name.
  /// </summary>
  private static readonly Dictionary<string, JoyButton> Buttons = new()
    {
      ["A"] = JoyButton.A, ["B"] = JoyButton.B, ["X"] = JoyButton.X, ["Y"] = JoyButton.Y,
      ["LB"] = JoyButton.LeftShoulder, ["RB"] = JoyButton.RightShoulder,
      ["LS"] = JoyButton.LeftStick, ["RS"] = JoyButton.RightStick,
      ["Start"] = JoyButton.Start, ["View"] = JoyButton.Back, ["Guide"] = JoyButton.Guide,
      ["DPadUp"] = JoyButton.DpadUp, ["DPadDown"] = JoyButton.DpadDown,
      ["DPadLeft"] = JoyButton.DpadLeft, ["DPadRight"] = JoyButton.DpadRight
    };

  private static readonly Dictionary<string, JoyAxis> Axes = new()
  {
    ["LeftX"] = JoyAxis.LeftX, ["LeftY"] = JoyAxis.LeftY,
    ["RightX"] = JoyAxis.RightX, ["RightY"] = JoyAxis.RightY,
    ["LeftTrigger"] = JoyAxis.TriggerLeft, ["RightTrigger"] = JoyAxis.TriggerRight
  };

  private static readonly Dictionary<string, MouseButton> MouseButtons = new()
  {
    ["Left"] = MouseButton.Left, ["Right"] = MouseButton.Right, ["Middle"] = MouseButton.Middle,
    ["X1"] = MouseButton.Xbutton1, ["X2"] = MouseButton.Xbutton2,
    ["WheelUp"] = MouseButton.WheelUp, ["WheelDown"] = MouseButton.WheelDown
  };
}
