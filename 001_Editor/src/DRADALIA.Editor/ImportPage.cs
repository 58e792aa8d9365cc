/*
 * Builds the ROM import form and runs the import on a worker thread. The constructor lays out the
 * controls, restores the last ROM path and the options of any earlier import, and wires the
 * events. ImportAsync checks the path, disables the inputs through SetBusy, and runs
 * BaseImporter.Import under Task.Run, reporting each step to the status label. It remembers the
 * ROM only if the import succeeds. After that it either shows Play, when the page was opened from
 * the game, or raises Imported. Every status message goes through Say, which tints problems.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using DRADALIA.Plugins;
using DRADALIA.Rom.Import;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>The editor's import step: one North American 1.0 ROM in, with the
/// choices of moving the mushroom and joining the scenery's seams.</summary>
public partial class ImportPage : VBoxContainer
{
    private static readonly Color Dim = new(0.65f, 0.65f, 0.65f);
    private static readonly Color Problem = new(1f, 0.5f, 0.45f);

    private readonly string _pluginsDirectory;
    private readonly bool _fromGame;
    private readonly LineEdit _rom = new()
    {
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
        PlaceholderText = "The ROM file: .z64, .n64 or .v64"
    };
    private readonly Button _browse = new() { Text = "Browse..." };
    private readonly CheckBox _fix = new() { Text = "Fix the mushroom (recommended)" };
    private readonly CheckBox _keep = new() { Text = "Don't fix the mushroom" };
    private readonly CheckBox _weld = new() { Text = "Join the seams in the scenery (recommended)" };
    private readonly CheckBox _cracks = new() { Text = "Leave the seams" };
    private readonly Button _import = new() { Text = "Import", CustomMinimumSize = new Vector2(120, 0) };
    private readonly Button _play = new() { Text = "Play", CustomMinimumSize = new Vector2(120, 0), Visible = false };
    private readonly Label _status = Wrapped("");
    private readonly FileDialog _dialog = new()
    {
        FileMode = FileDialog.FileModeEnum.OpenFile,
        Access = FileDialog.AccessEnum.Filesystem,
        Filters = new[] { "*.z64, *.n64, *.v64 ; N64 ROMs" },
        UseNativeDialog = true,
        Title = "A North American 1.0 ROM of Aidyn Chronicles: The First Mage"
    };

    /// <summary>Raised when a ROM has been imported.</summary>
    public event Action? Imported;

    /// <summary>True while an import is running: the controls are disabled.</summary>
    public bool Busy { get; private set; }

    /// <summary>The ROM file's path.</summary>
    public string RomPath
    {
        // Removes outer whitespace first and then surrounding quotes, so a pasted ` "C:\a b.z64" `
        // becomes `C:\a b.z64`.
        get => _rom.Text.Trim().Trim('"');
        // Any new path clears the old status message.
        set { _rom.Text = value; Say(""); }
    }

    /// <summary>Whether to move the mushroom so it can be walked past.</summary>
    public bool FixMushroom
    {
        get => _fix.ButtonPressed;
        // The two boxes share a ButtonGroup, so pressing one releases the other. The getter reads
        // only _fix.
        set => (value ? _fix : _keep).ButtonPressed = true;
    }

    /// <summary>Whether to edit the scenery's meshes so pieces which almost
    /// meet are welded, instead of showing through.</summary>
    public bool WeldSeams
    {
        get => _weld.ButtonPressed;
        set => (value ? _weld : _cracks).ButtonPressed = true;
    }

    public ImportPage(string pluginsDirectory, bool fromGame)
    {
        _pluginsDirectory = pluginsDirectory;
        _fromGame = fromGame;
        CustomMinimumSize = new Vector2(600, 0);
        AddThemeConstantOverride("separation", 10);

        // Warns only when an earlier import exists and Diagnose finds something wrong with it.
        if (BasePlugin.IsImported(pluginsDirectory) &&
            BasePlugin.Diagnose(pluginsDirectory) is not null)
            AddChild(Wrapped("Your import is from an older version of DRADALIA and has to be done again."));
        AddChild(Wrapped("A North American 1.0 ROM is required."));

        var row = new HBoxContainer();
        row.AddChild(new Label { Text = "ROM:" });
        row.AddChild(_rom);
        row.AddChild(_browse);
        AddChild(row);

        var choices = new ButtonGroup();
        // The groups must be assigned before the FixMushroom and WeldSeams setters run below, or
        // both boxes of a pair could end up pressed.
        _fix.ButtonGroup = _keep.ButtonGroup = choices;
        var options = new VBoxContainer();
        options.AddChild(_fix);
        options.AddChild(_keep);
        AddChild(options);
        var note = Wrapped("Moves the mushroom slightly so you can walk past it. If you " +
            "don't know what this is, select fix the mushroom. If you select don't fix, " +
            "it's still possible to get by, but it's more difficult than in the original.");
        note.AddThemeColorOverride("font_color", Dim);
        AddChild(note);

        var seams = new ButtonGroup();
        _weld.ButtonGroup = _cracks.ButtonGroup = seams;
        var edits = new VBoxContainer();
        edits.AddChild(_weld);
        edits.AddChild(_cracks);
        AddChild(edits);
        var seamNote = Wrapped("Where pieces of the scenery almost meet, the original shows " +
            "thin seams of sky between them. Joining them edits the models slightly to " +
            "remove the visible seam.");
        seamNote.AddThemeColorOverride("font_color", Dim);
        AddChild(seamNote);

        var buttons = new HBoxContainer();
        buttons.AddChild(_import);
        buttons.AddChild(_play);
        AddChild(buttons);
        AddChild(_status);
        AddChild(_dialog);

        var last = DataPaths.LastRomFor(pluginsDirectory);
        // With no remembered path, the box stays empty and shows its placeholder.
        if (File.Exists(last)) _rom.Text = File.ReadAllText(last).Trim();
        // An earlier import's choices win over the defaults, so importing again keeps what was
        // picked before.
        var chosen = BasePlugin.ImportOf(pluginsDirectory)?.Options ?? ImportOptions.Default;
        FixMushroom = chosen.FixMushroom;
        WeldSeams = chosen.WeldSeams;

        _browse.Pressed += () =>
        {
            // The dialog opens in the typed path's folder only if that folder still exists.
            var directory = Path.GetDirectoryName(RomPath);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                _dialog.CurrentDir = directory;
            _dialog.PopupCentered(new Vector2I(800, 500));
        };
        _dialog.FileSelected += path => RomPath = path;
        // Pressing Enter in the path box starts the same import as the button.
        _rom.TextSubmitted += _ => BackgroundTask.Report(ImportAsync());
        _import.Pressed += () => BackgroundTask.Report(ImportAsync());
        _play.Pressed += Play;
    }

    public async Task ImportAsync()
    {
        var path = RomPath;
        if (string.IsNullOrEmpty(path)) { Say("Give the ROM's path.", true); _rom.GrabFocus(); return; }
        // Any quote or line break still left after trimming sits inside the text, such as two
        // pasted paths, and can't be one file name.
        if (path.Contains('"') || path.Contains('\r') || path.Contains('\n')) { Say("That is not a path to a file.", true); return; }
        var directory = BasePlugin.ImportDirectory(_pluginsDirectory);
        if (directory is null) { Say("This version of DRADALIA isn't set up to be imported into.", true); return; }

        var options = new ImportOptions { FixMushroom = FixMushroom, WeldSeams = WeldSeams };
        // Disables the inputs before the first await. The finally block re-enables them even when
        // the import throws.
        SetBusy(true);
        // The Progress is created here, before Task.Run, so its handler is bound to this thread's
        // synchronization context, where Say updates the label.
        var progress = new Progress<string>(step => Say($"Importing: {step}…"));
        try
        {
            // The ROM is opened inside the task, so a bad or unreadable file lands in the same
            // catch as an import failure.
            await Task.Run(() => BaseImporter.Import(ImportableRom.Open(path), directory, progress, options));
            // Runs only after a successful import, so a failed ROM is never remembered.
            BasePlugin.RememberRom(_pluginsDirectory, path);
        }
        catch (Exception e) { Say(e.Message, true); return; }
        finally { SetBusy(false); }
        // When opened from the game, the page stays up and offers Play instead of raising
        // Imported.
        if (_fromGame) { Say("The import is done."); _play.Visible = true; return; }
        Imported?.Invoke();
    }

    private void Play()
    {
        // The editor quits only once the game has launched. Otherwise it stays open with the
        // message below.
        if (AppLauncher.LaunchGame()) { GetTree().Quit(); return; }
        Say("The game couldn't be started. Start DRADALIA yourself: the import is done.", true);
    }

    private void SetBusy(bool busy)
    {
        Busy = busy;
        _rom.Editable = !busy;
        // Play isn't disabled here, because it is only shown after an import finishes.
        _browse.Disabled = _fix.Disabled = _keep.Disabled = _weld.Disabled = _cracks.Disabled = _import.Disabled = busy;
    }

    private void Say(string text, bool problem = false)
    {
        _status.Text = text;
        // A plain message removes the red override, so a problem's colour doesn't carry over to
        // later messages.
        if (problem) _status.AddThemeColorOverride("font_color", Problem);
        else _status.RemoveThemeColorOverride("font_color");
    }

    private static Label Wrapped(string text) => new() { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
}
