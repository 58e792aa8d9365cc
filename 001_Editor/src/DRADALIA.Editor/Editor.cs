using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DRADALIA.Core;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Sky;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;
using DRADALIA.Rom.Rig;
using DRADALIA.Views;
using Godot;

namespace DRADALIA.Editor;

/// <summary>The editor's root screen. It shows the record browser, or an import page while
/// no plugins are installed yet, and it is set up from the command line.</summary>
public partial class Editor : Control
{
    static Editor()
    {
        AppLauncher.UseAppFolder();
    }

    public override void _Ready()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

        N64Material.RspLighting = true;

        // Records is a Control laid out against us: full rect
        _records.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_records);
        BackgroundTask.Report(StartAsync(CommandLine.Parse(OS.GetCmdlineUserArgs())));
    }

    // --ui-screenshot=<path>: the visible UI screen, captured alongside the viewport. Exit code 1
    // when the viewport PNG can't be written.
    private string? _uiShot;

    private async Task StartAsync(Dictionary<string, string> args)
    {
        var png = args.GetValueOrDefault("screenshot");
        _uiShot = args.GetValueOrDefault("ui-screenshot");
        // safety net: if any of the awaits below wedges, force-quit rather than hanging forever
        if (png != null)
            CommandLine.Watchdog(GetTree(), args.GetValueOrDefault("import") == "1" ? 900 : 60);
        // a tab before the data loads
        if (args.TryGetValue("tab", out var selected))
            _records.SelectTab(selected);

        // the installed plugins
        var plugins = args.GetValueOrDefault("data") ?? DataPaths.Plugins;
        if (BasePlugin.Diagnose(plugins) != null)
        {
            // the browser has nothing to list, so importing is the way in
            if (!await ImportFirstAsync(plugins, args, png))
                return;
        }
        await _records.LoadAsync(plugins);
        if (args.TryGetValue("checkpoint", out var checkpointPath))
        {
            try
            {
                _records.LoadCheckpoint(checkpointPath);
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Couldn't load the checkpoint {checkpointPath}: {ex.Message}");
            }
        }
        if (args.TryGetValue("save", out var savePath))
        {
            try
            {
                _records.LoadSave(savePath);
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Couldn't load the save {savePath}: {ex.Message}");
            }
        }
        if (args.TryGetValue("record", out var id))
            await _records.OpenAsync(RecordId.Parse(id));
        if (args.TryGetValue("play", out var line))
            _records.PlayScript(int.Parse(line, CultureInfo.InvariantCulture));
        if (args.GetValueOrDefault("roll") == "1")
            _records.Roll();
        // the UI screen, set by set: zoom, filter, aspect, line count
        _records.SetUiScreen(args.TryGetValue("zoom", out var zoom) ? int.Parse(zoom, CultureInfo.InvariantCulture) : null,
            args.TryGetValue("ui-filter", out var filter) ? Enum.Parse<UiFilter>(filter, true) : null,
            args.TryGetValue("aspect", out var aspect) ? aspect == "16:9" : null,
            args.TryGetValue("ui-lines", out var lines) ? int.Parse(lines, CultureInfo.InvariantCulture) : null);
        // the party screen, the same set-by-set way the UI screen is
        _records.ShowPartyTab(args.TryGetValue("member", out var member) ? int.Parse(member, CultureInfo.InvariantCulture) : null,
            args.TryGetValue("list", out var list) ? Enum.Parse<PartyList>(list, true) : null,
            args.TryGetValue("row", out var row) ? int.Parse(row, CultureInfo.InvariantCulture) : null,
            args.TryGetValue("details", out var details) ? details == "1" : null);
        // "A,B" presses A then B
        if (args.TryGetValue("press", out var press))
            _records.PressPartyTab(press.Split(','));
        if (args.TryGetValue("drive", out var driveEntry))
            _records.Model.Drive(int.Parse(driveEntry, CultureInfo.InvariantCulture));
        _records.Model.SetWireframe(args.GetValueOrDefault("wireframe") == "1");
        _records.Model.SetSceneCamera(args.GetValueOrDefault("scene-camera") == "1");
        if (args.TryGetValue("collision", out var overlay))
            _records.Map.SetCollision(overlay);
        if (args.TryGetValue("wait", out var seconds))
            await ToSignal(GetTree().CreateTimer(double.Parse(seconds, CultureInfo.InvariantCulture)), SceneTreeTimer.SignalName.Timeout);
        if (args.GetValueOrDefault("look") == "1")
            _records.Map.LookThrough();

        if (png != null)
            await Screenshot(png);
    }

    /// <summary>No plugins are installed yet, so the Editor shows the import page and only
    /// shows the browser once an import lands; false when a capture was taken instead.</summary>
    private async Task<bool> ImportFirstAsync(string plugins, Dictionary<string, string> args, string? png)
    {
        // Records is hidden until the import lands
        var page = new ImportPage(plugins, AppLauncher.StartedFromGame(OS.GetCmdlineUserArgs()));
        var centered = new CenterContainer();
        centered.SetAnchorsPreset(LayoutPreset.FullRect);
        centered.AddChild(page);
        _records.Visible = false;
        AddChild(centered);
        var imported = new TaskCompletionSource();
        page.Imported += () => imported.TrySetResult();
        if (args.TryGetValue("rom", out var rom))
            page.RomPath = rom;
        if (args.GetValueOrDefault("keep-mushroom") == "1")
            page.FixMushroom = false;
        if (args.GetValueOrDefault("keep-seams") == "1")
            page.WeldSeams = false;
        if (args.GetValueOrDefault("import") == "1")
            await page.ImportAsync();
        // a capture of a page that hasn't imported stops here rather than waiting out the watchdog
        if (png != null && !imported.Task.IsCompleted)
        {
            await Screenshot(png);
            return false;
        }
        await imported.Task;
        centered.QueueFree();
        _records.Visible = true;
        return true;
    }

    private async Task Screenshot(string path)
    {
        await CommandLine.Frames(this, 5);
        var error = CommandLine.Save(GetViewport().GetTexture().GetImage(), path);
        // --ui-screenshot rides alongside the viewport capture: the visible UI screen as it stands
        if (_uiShot != null && Descendants(this).OfType<UiScreen>().FirstOrDefault(s => s.IsVisibleInTree()) is { } frame)
            CommandLine.Save(frame.Capture(), _uiShot);
        GetTree().Quit(error == Error.Ok ? 0 : 1);
    }

    private static IEnumerable<Node> Descendants(Node node) =>
        node.GetChildren().SelectMany(c => Descendants(c).Prepend(c));

    private readonly RecordBrowser _records = new() { Name = "Plugins" };
}

/// <summary>Everything the editor is working on: the plugins, a game assembled over them,
/// where that game came from, and the report on any checkpoint.</summary>
public sealed class EditorGame
{
    private readonly PluginSet _plugins;
    private SaveParty _loadedParty;

    public EditorGame(PluginSet plugins)
    {
        _plugins = plugins;
        Game = GameState.NewGame(plugins);
        _loadedParty = Game.SaveParty();
        Sky = SkyOver(Game);
    }

    public GameState Game { get; private set; }
    public SkyDirector Sky { get; private set; }
    public FlagNetwork Network => Game.Flags;

    /// <summary>What the current game is and where it came from: a checkpoint's name, a save's
    /// label, or a fresh game's name, with ", edited" once this editor changes it.</summary>
    public string Name { get; private set; } = "a new game";

    /// <summary>Whether the game is a fresh one rather than a loaded one.</summary>
    public bool IsNewGame { get; private set; } = true;

    /// <summary>The console's own flag set behind a loaded checkpoint, for the editor's report; null otherwise.</summary>
    public IReadOnlyList<bool>? Console { get; private set; }

    /// <summary>What a loaded checkpoint came down to against what this engine computes, or
    /// what a loaded save couldn't use. Null when there is nothing to report.</summary>
    public string? Check { get; private set; }

    /// <summary>Begins a fresh game of the plugins' choosing, shelving whatever was being
    /// edited rather than writing it anywhere.</summary>
    public void NewGame()
    {
        Start(GameState.NewGame(_plugins), "a new game", true);
        Check = null;
    }

    /// <summary>Loads an ares savestate as a game. <see cref="Check"/> then compares each
    /// derived flag the network holds against the console's own bit and names what differs.</summary>
    public void LoadCheckpoint(string path)
    {
        var checkpoint = AresCheckpoint.Read(path);
        var console = checkpoint.Flags;
        var name = CheckpointSave.Label(path);
        GameState game;
        try
        {
            game = GameState.Load(_plugins, CheckpointSave.Convert(checkpoint, _plugins, name));
        }
        catch (InvalidDataException)
        {
            // Nothing in the checkpoint names a chunk the plugins recognise, so start a new game
            // and overlay the console's set. The Check below still reports what differs.
            game = GameState.NewGame(_plugins);
            game.Flags.Restore(h => h < console.Count && console[h]);
        }
        Start(game, name, false);
        Console = console;

        var derived = Enumerable.Range(0, Math.Min(console.Count, Network.Count)).Where(Network.IsDerived).ToList();
        var differing = derived.Where(h => Network.Peek(h) != console[h]).ToList();
        Check = differing.Count == 0
            ? $"The network reproduces all {derived.Count:N0} of the checkpoint's derived flags. {console.Count(v => v):N0} flags are set."
            : $"{differing.Count:N0} of {derived.Count:N0} derived flags differ from the console's: {string.Join(", ", differing.Take(20))}{(differing.Count > 20 ? "…" : "")}";
    }

    /// <summary>Loads a game this app wrote. What the load couldn't use is reported in
    /// <see cref="Check"/>.</summary>
    public void LoadSave(string path)
    {
        var game = GameState.Load(_plugins, SaveFile.Read(path));
        Start(game, game.Label ?? Path.GetFileNameWithoutExtension(path), false);
        Check = game.Problems.Count == 0 ? null : "Loading it couldn't use: " + string.Join(" ", game.Problems);
    }

    /// <summary>Writes what's being edited to a save, labelled with its name.</summary>
    public void Save(string path)
    {
        Game.Label = Name;
        SaveFile.Write(path, Game.Save());
    }

    /// <summary>Puts the party back to where it stood as the game was loaded, without
    /// disturbing a single flag.</summary>
    public void ResetParty() => Game.LoadParty(_loadedParty);

    // The party screen edits a copy
    public Party CopyParty() => Game.CopyParty();

    /// <summary>The game as it stands was changed by this app, so its name says so.</summary>
    public void Edited()
    {
        if (!Name.EndsWith(", edited", StringComparison.Ordinal))
            Name += ", edited";
    }

    private void Start(GameState game, string name, bool isNew)
    {
        Game = game;
        Sky = SkyOver(game);
        _loadedParty = game.SaveParty();
        (Name, IsNewGame, Console) = (name, isNew, null);
    }

    /// <summary>Loading constructs a game anew, so its sky director is built over that game
    /// rather than carried over from the one replaced.</summary>
    private static SkyDirector SkyOver(GameState game)
    {
        var sky = new SkyDirector(game.Plugins, game.Clock, game.Weather, game.Random.Twinkle);
        var start = GameStart.For(game);
        sky.Enter(start.Set.Chunks.FirstOrDefault(c => c.Name == start.Chunk));
        sky.Apply();
        return sky;
    }
}
