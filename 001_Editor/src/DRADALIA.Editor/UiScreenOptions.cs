using System;
using Godot;
using DRADALIA.Core.Ui;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>How a <see cref="UiScreen"/> is shown: at what zoom, in what shape, with what filter, how many pixels tall.</summary>
public partial class UiScreenOptions : HFlowContainer
{
    private readonly UiScreen _screen;

    // One choice per option: the filter, the zoom, the window's shape, and how
    // many pixels tall the screen is.
    private readonly OptionButton _filter, _zoom, _aspect, _lines;

    private bool _wide;
    private int _scale = 1;

    /// <summary>The options for the given screen, with the window's shape described.</summary>
    public UiScreenOptions(UiScreen screen, string shape)
    {
        _screen = screen;
        // Kept at its minimum size, which Fit sets, wherever it's placed.
        _screen.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _screen.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        AddThemeConstantOverride("h_separation", 6);

        AddChild(_filter = Choice("How the UI screen is scaled up to the window.",
            new[] { (1, "As the console outputs it"), (0, "Sharp pixels"), (2, "Smooth") },
            id => { _screen.Filter = (UiFilter)id; }));
        AddChild(_zoom = Choice("How large the preview is.", new[] { (1, "1×"), (2, "2×"), (3, "3×") },
            id => { _scale = id; Fit(); }));
        AddChild(_aspect = Choice("The window's shape: " + shape, new[] { (0, "4:3"), (1, "16:9") },
            id => { _wide = id == 1; Fit(); }));
        AddChild(_lines = Choice("How many pixels tall the UI screen is: 240 is the original's, and more draws the UI smaller.",
            new[] { (240, "240 lines"), (360, "360 lines"), (480, "480 lines") },
            id => { _screen.Lines = id; }));
        // Before any choice is applied this sizes the preview at 1× and 4:3, so 320×240.
        Fit();
    }

    /// <summary>Selects each given choice by its id, where the choice has it, and applies it.</summary>
    public void Set(int? zoom, UiFilter? filter, bool? wide, int? lines)
    {
        Select(_zoom, zoom);
        Select(_filter, (int?)filter);
        // A null shape stays null, leaving the aspect choice unchanged.
        Select(_aspect, wide is { } w ? w ? 1 : 0 : null);
        Select(_lines, lines);
    }

    /// <summary>
    /// Sizes the preview from the zoom and the window's shape: 320×240 for 4:3,
    /// and the width of 16:9 at the same 240 for the wide shape.
    /// </summary>
    private void Fit()
    {
        // The wide width is 240 × 16 / 9 = 426.67, rounded to 427; at 2× that gives 854×480.
        _screen.CustomMinimumSize = new Vector2(_wide ? MathF.Round(240f * 16 / 9) : 320, 240) * _scale;
    }

    private static OptionButton Choice(string tooltip, (int Id, string Label)[] items, Action<int> apply)
    {
        var choice = new OptionButton { TooltipText = tooltip };
        foreach (var (id, label) in items) choice.AddItem(label, id);
        // The signal carries the item's index, not its id, and the ids differ from the indices
        // (the filter's first item has id 1), so the id is looked up.
        choice.ItemSelected += i => apply(choice.GetItemId((int)i));
        return choice;
    }

    private static void Select(OptionButton choice, int? id)
    {
        if (id is not { } i) return;
        // An id the choice doesn't list gives -1 and is ignored.
        var index = choice.GetItemIndex(i);
        // Select alone doesn't emit ItemSelected in Godot, so the signal is raised here to run the
        // choice's apply action.
        if (index >= 0) { choice.Select(index); choice.EmitSignal(OptionButton.SignalName.ItemSelected, index); }
    }
}
