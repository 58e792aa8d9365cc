using System;
using System.Linq;
using Godot;
using DRADALIA.Core.Actors;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// The actor controls at the foot of the model preview: the actor's body states, each with
/// its clip and branches, and the game's drive on a request.
public partial class ActorPanel : VBoxContainer
{
    private readonly CheckBox _drive = new() { Text = "Drive", TooltipText = "Run the game's state machine on the request" };
    private readonly SpinBox _request = new() { MinValue = 0, MaxValue = ActorStateMachine.AnyRequest, Prefix = "Request", TooltipText = "The request the state machine hears" };
    /// <summary>
    /// The range runs from 0 up to and including the any-request value, which the state list shows
    /// as "any".
    /// </summary>
    private readonly CheckBox _inPlace = new() { Text = "In place", TooltipText = "Hold the root over its pivot" };
    private readonly Button _home = new() { Text = "Home", TooltipText = "The camera and the actor back where they began" };
    private readonly Label _state = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    private readonly ItemList _states = new() { SizeFlagsVertical = SizeFlags.ExpandFill };

    /// A state row clicked, by its index into the actor's states.
    public event Action<int>? StateClicked;
    public event Action<bool>? DriveChanged;
    public event Action<int>? RequestChanged;
    public event Action<bool>? InPlaceChanged;
    public event Action? HomePressed;

    /// The request the drive feeds the state machine each tick.
    public int Request => (int)_request.Value;

    /// Whether the root is held over its pivot while a clip plays undriven.
    public bool InPlace => _inPlace.ButtonPressed;

    public ActorPanel()
    {
        var head = new HBoxContainer();
        head.AddChild(_drive);
        head.AddChild(_request);
        head.AddChild(_inPlace);
        head.AddChild(_home);
        head.AddChild(_state);
        AddChild(head);
        AddChild(_states);

        _drive.Toggled += on => DriveChanged?.Invoke(on);
        _request.ValueChanged += value => RequestChanged?.Invoke((int)value);
        _inPlace.Toggled += on => InPlaceChanged?.Invoke(on);
        _home.Pressed += () => HomePressed?.Invoke();
        // The list's index is cast to int before it is handed on.
        _states.ItemClicked += (index, _, _) => StateClicked?.Invoke((int)index);
    }

    /// List an actor's states, with each one's clip length in ticks; the drive starts off.
    public void Show(ActorRecord actor, Func<int, int> length)
    {
        // Without a signal, listing a new actor turns the drive off and raises no DriveChanged.
        _drive.SetPressedNoSignal(false);
        _states.Clear();
        for (var i = 0; i < actor.States.Count; i++)
        {
            var state = actor.States[i];
            var branches = string.Join(", ", state.Branches.Select(b =>
                $"{(b.Request == ActorStateMachine.AnyRequest ? "any" : b.Request.ToString())} → {b.State} ({b.Chance}{(b.Interrupts ? ", interrupts" : "")})"));
            // The length callback is called once per state, with that state's index.
            _states.AddItem($"{i}: {ActorAnimator.AnimationName(state)}, {length(i)} ticks{(i == actor.InitialState ? ", initial" : "")}   {branches}");
        }
        _state.Text = "";
    }

    /// Drive the actor on a request: the drive on, and the request set.
    public void Drive(int request)
    {
        // Both setters go through the controls, so DriveChanged and RequestChanged fire when the
        // values change, just as they do for a click.
        _drive.ButtonPressed = true;
        _request.Value = request;
    }

    /// Show the state being played, and a line about it; a state outside the list marks none.
    public void Mark(int state, string text)
    {
        // Any index outside the list, such as -1, clears the selection and marks no row.
        if (state >= 0 && state < _states.ItemCount)
        {
            // Selecting only on a change leaves the list alone when the same state is marked
            // again.
            if (!_states.IsSelected(state)) _states.Select(state);
        }
        else _states.DeselectAll();
        _state.Text = text;
    }
}
