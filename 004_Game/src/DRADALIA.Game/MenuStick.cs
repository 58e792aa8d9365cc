using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Core.Controls;
using DRADALIA.Plugins;

namespace DRADALIA.Game;

/// <summary>
/// The analog stick as a 4-way pad: pushed past <see cref="Press"/> it is the
/// direction, however far past, and it is released only once back under 0.5, so a
/// stick resting between the two is not read twice.
/// </summary>
public sealed class MenuStick
{
    private readonly HashSet<string> _held = [];
    private readonly HashSet<string> _pressed = [];
    private readonly HashSet<string> _released = [];
    public StickRepeat Repeat
    {
        get;
        set;
    }
    /// <summary>Which situation's controls the stick stands for.</summary>
    public Situation Situation
    {
        get;
        set;
    } = Situation.Talking;
    public string[] Directions
    {
        get
        {
            // Menus must match exactly, while any situation with the Combat flag uses the target
            // directions. All others have no directions.
            return (this.Situation == Situation.Menus) ? InputBindings.Menu : this.Situation.HasFlag(Situation.Combat) ? InputBindings.Target : [];
        }
    }
    public void Track(InputEvent e)
    {
        // Cleared on every event, so Pressed and Released answer only for the event being handled.
        _pressed.Clear();
        _released.Clear();
        var directions = this.Directions;

        if (e is InputEventJoypadMotion motion)
        {
            // Every tracked action is updated, even one that is no direction here (index -1), so
            // its held state stays right when the situation changes.
            foreach (var action in MenuStick.Tracked)
                Update(motion, action, Array.IndexOf(directions, action));
            return;
        }

        // Key echoes are ignored: only real presses and releases reach Repeat.
        if (e is InputEventJoypadButton || e is InputEventKey { Echo: false })
        for (var i = 0; i < directions.Length; i++)
            if (e.IsAction(directions[i]))
            {
                if (e.IsPressed())
                    Repeat?.Press(MenuActions.Directions[i], e is InputEventJoypadButton);
                else
                    Repeat?.Release(MenuActions.Directions[i]);
            }
    }
    private void Update(InputEventJoypadMotion motion, string action, int direction)
    {
        if (!motion.IsAction(action))
            return;

        // Hysteresis: a held action lets go under 0.5, a free one needs 0.58. A stick at 0.55
        // stays as it was.
        var release = _held.Contains(action) ? Release : Press;
        if (!motion.IsActionPressed(action) || Math.Abs(motion.AxisValue) < release)
        {
            // A release of an action never held raises nothing.
            if (!_held.Remove(action))
                return;

            _released.Add(action);
            if (direction >= 0)
                Repeat?.Release(MenuActions.Directions[direction]);
            return;
        }
        // Already held: a stick pushed further raises no second press.
        if (!_held.Add(action))
            return;

        _pressed.Add(action);
        if (direction >= 0)
            Repeat?.Press(MenuActions.Directions[direction], true);
    }
    /// <summary>A push of <paramref name="action"/>, repeats included; a stick's push counts once.</summary>
    public bool Pressed(InputEvent e, string action)
    {
        // For keys and buttons, echoes count as pushes.
        return e is InputEventJoypadMotion ? _pressed.Contains(action) : e.IsActionPressed(action, true);
    }
    /// <summary>A push of <paramref name="action"/>, without repeats.</summary>
    private bool PressedOnce(InputEvent e, string action)
    {
        return e is InputEventJoypadMotion ? _pressed.Contains(action) : e.IsActionPressed(action, false);
    }
    private bool Released(InputEvent e, string action)
    {
        return e is InputEventJoypadMotion ? _released.Contains(action) : e.IsActionReleased(action);
    }
    public MenuAction Translate(InputEvent e)
    {
        // The situation's own controls first, then the directions.
        foreach (var control in GameControls.In(this.Situation))
            if (control is {Kind : ControlKind.Button})
            {
                // These locals shadow the Press and Release constants for the rest of this loop.
                var (Press, Release) = (control.Press, control.Release);
                if (Press.HasValue)
                {
                    // Previous and next repeat while held; the rest count once.
                    var pressed = (Press is MenuAction.TabPrevious or MenuAction.TabNext) ? Pressed(e, control.Id) : PressedOnce(e, control.Id);
                    if (pressed)
                        return Press.Value;
                    if (Release is {} off && Released(e, control.Id))
                        return off;
                }
            }
        // Directions are read only when no control matched; the first direction pushed wins, and
        // none gives default.
        foreach (var (a, i) in this.Directions.Select((a, i) => (a, i)))
            if (Pressed(e, a))
            {
                return MenuActions.Directions[i];
            }
        return default;
    }
    private static readonly string[] Tracked = InputBindings.Actions;
    public const float Press = 0.58f;
    public const float Release = 0.5f;
}
