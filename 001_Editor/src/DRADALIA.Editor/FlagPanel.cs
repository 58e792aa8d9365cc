/*
 * Builds a Godot inspector panel for one record, a flag or a journal entry, over the editor's
 * shared game state. Buttons along the top load a checkpoint or a save, save the game, or start a
 * new game. Each of those handlers, like the flag checkbox, finishes by calling Refresh, which
 * throws away the body and rebuilds it from the current state. For a flag, the body shows its
 * value, its formula inputs and its journal link. For a journal entry, it shows the flag that
 * lists it and the flags that add it. Activating any listed record hands its id to the open
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using DRADALIA.Core.Flags;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor;

/// <summary>The flag's inspector: set it and see its knock-ons, and load a checkpoint to see what is already set.</summary>
public partial class FlagPanel : VBoxContainer
{
    /// <summary>
    /// Grey used for secondary lines, such as the game's name, the last save message and the
    /// plain-flag note.
    /// </summary>
    private static readonly Color Dim = new(0.65f, 0.65f, 0.65f);

    private readonly PluginCatalog _catalog;
    private readonly EditorGame _state;
    private readonly RecordId _id;
    /// <summary>
    /// Called with a record id when a tree row is activated or a journal link is pressed.
    /// </summary>
    private readonly Action<RecordId> _open;
    /// <summary>
    /// Holds everything Refresh rebuilds; the button row above it is built once and stays.
    /// </summary>
    private readonly VBoxContainer _body = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
    private readonly FileDialog _dialog = new FileDialog
    {
        FileMode = FileDialog.FileModeEnum.OpenFile,
        Access = FileDialog.AccessEnum.Filesystem,
        Filters = ["*.bs1, *.bs2, *.bs3, *.bs4, *.bs5, *.bs6, *.bs7, *.bs8, *.bs9 ; ares save states"],
        UseNativeDialog = true,
        Title = "A checkpoint: an ares save state of 1.0 or the debug ROM",
    };
    /// <summary>
    /// SaveDialog also creates the saves folder, so building these fields has that side effect.
    /// </summary>
    private readonly FileDialog _openSave = SaveDialog(FileDialog.FileModeEnum.OpenFile, "A save to load");
    private readonly FileDialog _saveAs = SaveDialog(FileDialog.FileModeEnum.SaveFile, "Save the game");
    /// <summary>
    /// Last save outcome, shown on each refresh until the next save replaces it.
    /// </summary>
    private string? _saved;

    public FlagPanel(PluginCatalog catalog, EditorGame state, RecordId id, Action<RecordId> open)
    {
        _catalog = catalog;
        _state = state;
        _id = id;
        _open = open;
        AddThemeConstantOverride("separation", 8);

        var file = new HBoxContainer();
        var load = new Button
        {
            Text = "Load checkpoint…",
            TooltipText = "Load a checkpoint's game, and check the network against its flags.",
        };
        var loadSave = new Button { Text = "Load save…", TooltipText = "Load a save's game." };
        var save = new Button
        {
            Text = "Save game…",
            TooltipText = "Save the game as the editor has it, flags, party and all, for the runtime to start from.",
        };
        var fresh = new Button { Text = "New game", TooltipText = "Go back to a new game." };
        file.AddChild(load);
        file.AddChild(loadSave);
        file.AddChild(save);
        file.AddChild(fresh);
        AddChild(file);
        AddChild(_body);
        // The dialogs join the panel as children so that they can be popped up from it.
        AddChild(_dialog);
        AddChild(_openSave);
        AddChild(_saveAs);
        load.Pressed += () => _dialog.PopupCentered(new Vector2I(800, 500));
        _dialog.FileSelected += path =>
        {
            // Only I/O and bad-data errors are caught and printed; Refresh runs either way, so the
            // body shows whatever state the load left.
            try { _state.LoadCheckpoint(path); }
            catch (Exception e) when (e is IOException or InvalidDataException) { GD.PrintErr(e.ToString()); }
            Refresh();
        };
        loadSave.Pressed += () => _openSave.PopupCentered(new Vector2I(800, 500));
        _openSave.FileSelected += path =>
        {
            try { _state.LoadSave(path); }
            catch (Exception e) when (e is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                GD.PrintErr(e.ToString());
            }

            Refresh();
        };

        save.Pressed += () =>
        {
            // Suggests a file name from the game's name without its edit mark, so "Chapter 2,
            // edited" becomes "Chapter 2.json".
            _saveAs.CurrentFile = _state.Name.Replace(", edited", "", StringComparison.Ordinal) + ".json";
            _saveAs.PopupCentered(new Vector2I(800, 500));
        };
        _saveAs.FileSelected += path =>
        {
            try
            {
                _state.Save(path);
                // Refresh shows this message dimmed under the game's name.
                _saved = $"Saved to {path}.";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _saved = $"Couldn't save to {path}: {e.Message}";
            }

            Refresh();
        };

        fresh.Pressed += () => { _state.NewGame(); Refresh(); };
        Refresh();
    }

    private static FileDialog SaveDialog(FileDialog.FileModeEnum mode, string title)
    {
        Directory.CreateDirectory(DataPaths.Saves);
        return new FileDialog
        {
            FileMode = mode,
            Access = FileDialog.AccessEnum.Filesystem,
            Filters = ["*.json ; saves"],
            UseNativeDialog = true,
            Title = title,
            CurrentDir = DataPaths.Saves,
        };
    }

    /// <summary>Redraws the body over the game as it stands: its name, the checkpoint's report, the last save, and the record.</summary>
    private void Refresh()
    {
        // Removing each child before freeing it takes the old rows out of the body at once, so
        // they never sit beside the new ones until the queued free happens.
        foreach (var child in _body.GetChildren())
        {
            _body.RemoveChild(child);
            child.QueueFree();
        }

        Line($"The game: {_state.Name}.", Dim);
        if (_state.Check is { } check)
        {
            Line(check);
        }

        if (_saved is { } saved)
        {
            Line(saved, Dim);
        }

        // Any record type other than "journal" is drawn as a flag.
        if (_id.Type == "journal")
        {
            ShowJournal();
        }
        else
        {
            ShowFlag();
        }
    }

    private void ShowFlag()
    {
        var network = _state.Network;
        // Both a network handle and a plugin flag record are needed; missing either ends with a
        // single message.
        if (!network.TryHandle(_id, out var handle)
            || _catalog.Plugins.TryGet<FlagRecord>(_id) is not { } flag)
        {
            Line("No plugin defines this flag.");
            return;
        }

        var set = network.Get(handle);
        // Handles 0 and 1 are marked as fixed; for example, handle 1 set while the console differs
        // reads "Set (the console has it clear), always".
        var text = (set ? "Set" : "Clear") + ConsoleNote(handle) + (handle is 0 or 1 ? ", always" : "");
        // Only plain flags above handle 1 get a checkbox; derived and fixed flags are shown as
        // text.
        if (!network.IsDerived(handle) && handle > 1)
        {
            var check = new CheckBox { Text = text, ButtonPressed = set, TooltipText = "Set or clear it, and see what follows." };
            // Toggling writes the network, marks the game edited, and redraws, so the flag's
            // knock-ons show at once.
            check.Toggled += on => { network.Set(handle, on); _state.Edited(); Refresh(); };
            _body.AddChild(check);
        }
        else
        {
            Line(text);
        }

        if (flag.Label is { } label)
        {
            Line(label);
        }

        if (flag.Formula is { } formula)
        {
            // Packs the inputs into one integer, input i at bit i: inputs set, clear, set give
            // 0b101, which is 5.
            var value = 0;
            for (var bit = 0; bit < formula.Inputs.Count; bit++)
            {
                value |= network.Get(formula.Inputs[bit]) ? 1 << bit : 0;
            }

            var on = formula.Inputs.Count(network.Get);
            // Count formulas read "2 set"; Xor and Value formulas read "5 (0b101)", padded to the
            // input count; the rest read "2 of 3 set".
            var count = formula.Kind == FlagFormulaKind.Count
                ? $"{on} set"
                : formula.Op == FlagOperation.Xor || formula.Kind == FlagFormulaKind.Value
                    ? $"{value} (0b{Convert.ToString(value, 2).PadLeft(formula.Inputs.Count, '0')})"
                    : $"{on} of {formula.Inputs.Count} set";
            Line($"Derived: {formula.Describe()}. Now {count}. Inputs, the first the lowest bit:");
            _body.AddChild(Inputs(formula.Inputs));
        }
        else
        {
            Line($"Plain: scripts, map objects or the engine set it. A new game starts with it {(flag.Initial ? "set" : "clear")}. The Atlas tab lists what sets and reads it.", Dim);
        }

        if (flag.Journal is { } entry)
        {
            Line("Turning on adds this journal entry, and raises the new-entry flag:");
            // A missing journal record still gets a link to its id, labelled "(no such entry)".
            Link(entry, _catalog.Plugins.TryGet<JournalRecord>(entry)?.Text ?? "(no such entry)");
        }
    }

    private void ShowJournal()
    {
        if (_catalog.Plugins.TryGet<JournalRecord>(_id) is not { } entry)
        {
            Line("No plugin defines this journal entry.");
            return;
        }

        Line(entry.Text);
        Line("The journal lists it while this flag is set:", Dim);
        _body.AddChild(Inputs([entry.Flag]));
        // Flags that reference this entry, each listed once.
        var setters = _catalog.ReferencesTo(_id).Select(r => r.From).Where(f => f.Type == "flag").Distinct().ToList();
        if (setters.Count > 0)
        {
            Line("It's added when this flag turns on:", Dim);
            _body.AddChild(Inputs(setters));
        }
    }

    private Tree Inputs(IReadOnlyList<RecordId> flags)
    {
        // Height allows 26 pixels per row for up to 12 rows plus 8, so three flags give 86; longer
        // lists scroll inside that.
        var tree = new Tree
        {
            Columns = 3,
            HideRoot = true,
            SelectMode = Tree.SelectModeEnum.Row,
            CustomMinimumSize = new Vector2(0, Math.Min(flags.Count, 12) * 26 + 8),
            ScrollHorizontalEnabled = false,
        };
        tree.SetColumnExpand(0, false);
        tree.SetColumnCustomMinimumWidth(0, 80);
        tree.SetColumnExpand(1, false);
        tree.SetColumnCustomMinimumWidth(1, 150);
        tree.SetColumnClipContent(2, true);
        var root = tree.CreateItem();
        foreach (var id in flags)
        {
            var row = tree.CreateItem(root);
            // A flag with no handle in the network shows "?" rather than a value.
            var found = _state.Network.TryHandle(id, out var handle);
            row.SetText(0, found ? (_state.Network.Get(handle) ? "set" : "clear") + ConsoleNote(handle) : "?");
            row.SetText(1, id.ToString());
            // The id string is kept as metadata so activation can parse it back into a record id.
            row.SetMetadata(1, id.ToString());
            row.SetText(2, _catalog.Find(id)?.Summary ?? "");
            row.SetTooltipText(2, _catalog.Find(id)?.Summary ?? "");
        }

        tree.ItemActivated += () =>
        {
            var selected = tree.GetSelected();
            var text = selected?.GetMetadata(1).AsString();
            // Nothing happens when no row is selected or the stored text doesn't parse.
            if (text is not null && RecordId.TryParse(text, out var row))
            {
                _open(row);
            }
        };
        return tree;
    }

    private string ConsoleNote(int handle)
    {
        // Adds nothing when there is no console state, when the handle lies past its end, or when
        // the console agrees with the network's value.
        if (_state.Console is not { } console
            || handle >= console.Count
            || console[handle] == _state.Network.Peek(handle))
        {
            return "";
        }

        return " (the console has it " + (console[handle] ? "set" : "clear") + ")";
    }

    private void Line(string text, Color? color = null)
    {
        // Word-smart wrapping lets long lines fit the panel's width.
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        if (color is { } c)
        {
            label.AddThemeColorOverride("font_color", c);
        }

        _body.AddChild(label);
    }

    private void Link(RecordId id, string text)
    {
        // A flat, left-aligned button reading "id: text" stands in for a link.
        var button = new Button
        {
            Text = $"{id}: {text}",
            TooltipText = "Open it.",
            Flat = true,
            Alignment = HorizontalAlignment.Left,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        button.Pressed += () => _open(id);
        _body.AddChild(button);
    }
}
