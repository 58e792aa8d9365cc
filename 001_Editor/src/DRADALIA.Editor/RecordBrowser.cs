using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Assets;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;
using Convert = System.Convert;

namespace DRADALIA.Editor;

/// <summary>
/// Everything the plugins declare, filterable, with every record already linking to the
/// records it names.
/// </summary>
public partial class RecordBrowser : Control
{
    private readonly Button _back = new() { Text = "◀", TooltipText = "Back (Alt+Left)", Disabled = true };
    private readonly Button _forward = new() { Text = "▶", TooltipText = "Forward (Alt+Right)", Disabled = true };
    private readonly Button _folder = new() { Text = "Plugins folder…" };
    private readonly Button _import = new() { Text = "Import ROM…" };
    private readonly OptionButton _types = new() { TooltipText = "Type" };
    private readonly LineEdit _search = new()
    {
        PlaceholderText = "Record ID, Borg index, summary or script text",
        CustomMinimumSize = new Vector2(280, 0),
        TooltipText = "Filters the list. Enter opens a record ID, or the only match.",
    };
    private readonly Label _status = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalAlignment = HorizontalAlignment.Right };

    private readonly Tree _list = new();
    private readonly Label _header = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private readonly TabContainer _tabs = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
    /// <summary>
    /// TabContainer titles each tab with its child's name, so these constants are the tab titles.
    /// </summary>
    private readonly Control _preview = new MarginContainer { Name = Preview }; // holds whatever fits the record
    private readonly RecordFieldsView _fields = new() { Name = Fields };
    private readonly Tree _usedBy = new() { Name = UsedBy };
    private readonly AtlasView _atlas = new() { Name = Atlas };
    /// <summary>The 3D viewer, shared by the GLB models and the actors.</summary>
    public ModelView Model => _model;
    private readonly ModelView _model = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
    /// <summary>The map view, for tests that look at it.</summary>
    public MapSetView Map => _map;
    private readonly MapSetView _map = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
    private readonly Dictionary<RecordId, TreeItem> _rows = new();
    private readonly List<RecordId> _history = new();
    private readonly List<string> _typeNames = new();

    /// <summary>
    /// The same strings set the tab titles again when a count is appended or cleared.
    /// </summary>
    private const string Preview = "Preview";
    private const string Fields = "Fields";
    private const string UsedBy = "Used by";
    private const string Atlas = "Atlas";

    private PluginCatalog _catalog;
    private Models _models;
    private QuestIndex _quests;
    private EditorGame _game;
    private CharacterRules _rules;
    private ItemCatalog _items;

    private string _pluginsDirectory = DataPaths.Plugins;
    /// <summary>
    /// -1 means the history is empty; otherwise it indexes _history.
    /// </summary>
    private int _position = -1;
    /// <summary>
    /// The record being shown. It is set before the preview awaits, so a finished preview can tell
    /// whether it is still wanted.
    /// </summary>
    private RecordId? _current;
    /// <summary>
    /// True while code moves the list highlight, so ItemSelected doesn't treat the move as a click.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Bumped by every load. A load whose captured value no longer matches drops its results.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The latest preview job, which OpenAsync awaits.
    /// </summary>
    private Task _showing = Task.CompletedTask;

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete) return;
        // Never shown, so outside the tree: a mounted one is already queued and the
        // engine frees the scene with it.
        foreach (var skyLight in new Control[] { _model, _map })
            if (skyLight.GetParent() is null) skyLight.Free();
        // The model cache belongs to this browser and is disposed with it.
        _models?.Dispose();
    }

    /// <summary>
    /// Applies the game's sky every frame, and hands it to the N64 materials as they draw.
    /// </summary>
    public override void _Process(double delta)
    {
        var sky = _game?.Sky;
        if (sky is null) return;
        sky.Apply();
        // Set every frame so the N64 materials draw with the current sky, not last frame's.
        N64Material.SetSkyLight(sky);
    }

    public override void _Ready() => BuildUi();

    // Back and forward from the mouse's side buttons and Alt+arrows, only while the
    // browser shows.
    public override void _Input(InputEvent e)
    {
        if (!IsVisibleInTree()) return;
        int by = e switch
        {
            InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Xbutton1 } => -1,
            InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Xbutton2 } => 1,
            InputEventKey { Pressed: true, AltPressed: true, Keycode: Key.Left } => -1,
            InputEventKey { Pressed: true, AltPressed: true, Keycode: Key.Right } => 1,
            _ => 0,
        };
        // Marked handled so nothing else in the viewport acts on the same press.
        if (by != 0) { Step(by); GetViewport().SetInputAsHandled(); }
    }

    /// <summary>Selects a tab by name: fields, used-by, atlas, or preview otherwise.</summary>
    public void SelectTab(string tab) => _tabs.CurrentTab = tab.ToLowerInvariant() switch
    {
        "fields" => 1,
        "used-by" => 2,
        "atlas" => 3,
        _ => 0,
    };

    /// <summary>
    /// Loads the plugins and their indexes off the main thread, then fills the list.
    /// A later load or import wins over this one.
    /// </summary>
    public async Task LoadAsync(string pluginsDirectory)
    {
        _pluginsDirectory = pluginsDirectory;
        _catalog = null;
        _map.Clear(); // would keep a chunk selected by index into the old chunks
        _models?.Dispose();
        _models = null;
        _quests = null;
        _current = null;
        _history.Clear();
        _position = -1;
        UpdateHistoryButtons();
        Populate();
        ShowNothing("");
        _generation++; // a load still running must not fill the list from the old folder

        // Loads and checks nothing, so stating the file first costs nothing and answers
        // what a check takes seconds to say when all that's missing is the game.
        if (!File.Exists(Path.Combine(pluginsDirectory, "aidyn.base", "plugin.json")))
        {
            _status.Text = $"No aidyn.base in {pluginsDirectory}. Import a ROM to make one.";
            return;
        }
        if (BasePlugin.Diagnose(pluginsDirectory) is { } diagnosis)
        {
            _status.Text = $"{diagnosis}\nOr press Import ROM… here.";
            return;
        }

        _status.Text = $"Loading {pluginsDirectory}…";
        // Bumped again after the early returns, so only a load that gets as far as the wait owns a
        // generation.
        int generation = ++_generation;

        (PluginCatalog catalog, QuestIndex quests, EditorGame game, CharacterRules rules,
         ItemCatalog items, ValidationReport report) =
            await Task.Run(() =>
            {
                var plugins = PluginSet.LoadInstalled(pluginsDirectory);
                var report = plugins.Validate();

                // Plugins the game can't be built from leave the editor without one.
                EditorGame game = null;
                try { game = new EditorGame(plugins); }
                catch (Exception e) when (e is InvalidOperationException or InvalidDataException
                    or KeyNotFoundException or ArgumentException) { GD.PrintErr("No game: " + e.Message); }

                return (PluginCatalog.Build(plugins), QuestIndex.Build(plugins), game,
                    EditorCharacters.Rules(plugins), EditorCharacters.Items(plugins), report);
            });

        if (generation != _generation) return; // another load or import won the wait
        _catalog = catalog;
        _models = new Models(catalog.Plugins);
        _model.Plugins = catalog.Plugins;
        _quests = quests;
        _game = game;
        _rules = rules;
        _items = items;

        _typeNames.Clear();
        _typeNames.AddRange(catalog.Types);
        _types.Clear();
        _types.AddItem("All types", 0);
        for (int i = 0; i < _typeNames.Count; i++)
            _types.AddItem($"{_typeNames[i]} ({catalog.Entries.Count(e => e.Id.Type == _typeNames[i]):N0})", i + 1);

        Populate();
        ShowNothing(report.IsClean ? Welcome(catalog)
            : report.Describe(12) + "\nThe game refuses to load these; the editor shows them as they are.\n" + Welcome(catalog));
    }

    /// <summary>Starts the game from a saved checkpoint file, if there is a game.</summary>
    public void LoadCheckpoint(string path) => _game?.LoadCheckpoint(path);

    /// <summary>Starts the game from a save file, if there is a game.</summary>
    public void LoadSave(string path) => _game?.LoadSave(path);

    /// <summary>Plays the open script a number of moves on.</summary>
    public void PlayScript(int moves) => _preview.GetChildren().OfType<ScriptPanel>().FirstOrDefault()?.Play(moves);

    /// <summary>
    /// Puts the open screens into a state without navigating: the zoom, the filter, the
    /// width and how many lines show. Left out, a screen keeps whatever it had.
    /// </summary>
    public void SetUiScreen(int? zoom = null, UiFilter? filter = null, bool? wide = null, int? lines = null)
    {
        _preview.GetChildren().OfType<ScriptPanel>().FirstOrDefault()?.SetScreen(zoom, filter, wide, lines);
        _preview.GetChildren().OfType<PartyTabPanel>().FirstOrDefault()?.SetScreen(zoom, filter, wide, lines);
        LootWindow?.SetScreen(zoom, filter, wide, lines);
        TrainingWindow?.SetScreen(zoom, filter, wide, lines);
    }

    private TrainingWindowPanel TrainingWindow => _preview.GetChildren().OfType<CharacterPanel>().FirstOrDefault()?.Window;

    /// <summary>The barter window of the open loot or shop, or else the map's.</summary>
    private BarterWindowPanel LootWindow => _preview.GetChildren().OfType<LootPanel>().FirstOrDefault()?.Window
        ?? _preview.GetChildren().OfType<ShopPanel>().FirstOrDefault()?.Window
        ?? _map.LootWindow;

    /// <summary>Rolls the open loot again, as the button does.</summary>
    public void Roll()
    {
        var panel = _preview.GetChildren().OfType<LootPanel>().FirstOrDefault();
        if (panel is not null) { panel.Roll(); return; }
        _map.Roll();
    }

    /// <summary>Puts the party tab into a state, without needing the game to have got there.</summary>
    public void ShowPartyTab(int? member = null, PartyList? list = null, int? row = null, bool? details = null)
        => _preview.GetChildren().OfType<PartyTabPanel>().FirstOrDefault()?.Show(member, list, row, details);

    /// <summary>Presses the party tab's buttons by the words on them, as a player reads.</summary>
    public void PressPartyTab(IEnumerable<string> buttons)
    {
        _preview.GetChildren().OfType<PartyTabPanel>().FirstOrDefault()?.Press(buttons);
        LootWindow?.Press(buttons);
        TrainingWindow?.Press(buttons);
    }

    /// <summary>
    /// Opens a record by its ID, and returns once the preview is drawn, for anything that
    /// needs to look at the result.
    /// </summary>
    public async Task OpenAsync(RecordId id)
    {
        Navigate(id);
        // Navigate starts a new show unless the id is already current; then this awaits the show
        // already in progress.
        await _showing;
    }

    // --- UI -------------------------------------------------------------------

    private void BuildUi()
    {
        var page = new VBoxContainer();
        page.SetAnchorsPreset(LayoutPreset.FullRect);
        page.AddThemeConstantOverride("separation", 6);
        AddChild(page);

        var bar = new HBoxContainer();
        bar.AddChild(_back);
        bar.AddChild(_forward);
        bar.AddChild(new VSeparator());
        bar.AddChild(_folder);
        bar.AddChild(_import);
        bar.AddChild(new VSeparator());
        bar.AddChild(_types);
        bar.AddChild(_search);
        bar.AddChild(_status);
        page.AddChild(bar);

        var split = new HSplitContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SplitOffset = 520,
        };
        page.AddChild(split);

        _list.Columns = 3;
        _list.HideRoot = true;
        _list.ColumnTitlesVisible = true;
        _list.SelectMode = Tree.SelectModeEnum.Single;
        string[] titles = { "Record", "Borg", "Summary" };
        for (int i = 0; i < titles.Length; i++)
        {
            _list.SetColumnTitle(i, titles[i]);
            // Only the summary column takes the spare width.
            _list.SetColumnExpand(i, i == titles.Length - 1);
            _list.SetColumnClipContent(i, true);
        }
        _list.SetColumnCustomMinimumWidth(0, 190);
        _list.SetColumnCustomMinimumWidth(1, 60);
        _list.ItemSelected += () =>
        {
            if (_selecting) return; // SelectRow moves the highlight; only clicks navigate
            string text = _list.GetSelected()?.GetMetadata(0).AsString();
            if (text is not null && RecordId.TryParse(text, out RecordId id)) Navigate(id);
        };
        split.AddChild(_list);

        var right = new VBoxContainer();
        right.AddChild(_header);
        right.AddChild(_tabs);
        split.AddChild(right);

        _tabs.AddChild(_preview);
        _tabs.AddChild(_fields);
        _tabs.AddChild(_usedBy);
        _tabs.AddChild(_atlas);

        _usedBy.Columns = 3;
        _usedBy.HideRoot = true;
        _usedBy.ColumnTitlesVisible = true;
        _usedBy.SelectMode = Tree.SelectModeEnum.Single;
        string[] usedByTitles = { "Record", Fields, "Summary" };
        for (int i = 0; i < usedByTitles.Length; i++)
        {
            _usedBy.SetColumnTitle(i, usedByTitles[i]);
            _usedBy.SetColumnClipContent(i, true);
        }
        // The record column stays fixed, and the paths and summary share the rest.
        _usedBy.SetColumnExpand(0, false);
        _usedBy.SetColumnCustomMinimumWidth(0, 190);
        _usedBy.ItemActivated += () =>
        {
            string text = _usedBy.GetSelected()?.GetMetadata(0).AsString();
            if (text is not null && RecordId.TryParse(text, out RecordId id)) FollowLink(id);
        };

        _fields.Opened += FollowLink;
        _map.Opened += FollowLink;
        _back.Pressed += () => Step(-1);
        _forward.Pressed += () => Step(1);
        _types.ItemSelected += _ => Populate();
        _search.TextChanged += _ => Populate();
        _search.TextSubmitted += Submit;

        var folderDialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenDir,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Title = "The plugins folder, which holds aidyn.base",
        };
        folderDialog.DirSelected += dir =>
        {
            // Picking the aidyn.base folder itself loads its parent. The trailing separator is
            // trimmed first, because otherwise GetFileName returns an empty name.
            if (string.Equals(Path.GetFileName(dir.TrimEnd('/', '\\')), "aidyn.base",
                              StringComparison.OrdinalIgnoreCase))
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            Report(LoadAsync(dir));
        };
        AddChild(folderDialog);
        _folder.Pressed += () =>
        {
            folderDialog.CurrentDir = _pluginsDirectory;
            folderDialog.PopupCentered(new Vector2I(800, 500));
        };
        _import.Pressed += ShowImport;
    }

    /// <summary>
    /// The root UI's import page, in a window of its own, so a ROM can be brought in
    /// from any tab. Reloads when one lands, into the folder this browser is showing.
    /// </summary>
    private void ShowImport()
    {
        var page = new ImportPage(_pluginsDirectory, false);

        var frame = new MarginContainer();
        foreach (string edge in new[] { "left", "top", "right", "bottom" })
            frame.AddThemeConstantOverride("margin_" + edge, 16);
        frame.AddChild(page);

        // Not popped up centred on its own: Window defaults to a zero size and centres
        // on that, so every edge landed at the middle and half was off screen.
        var window = new Window { Title = "Import a ROM", Exclusive = true, Transient = true, WrapControls = true };
        window.AddChild(frame);
        // Closing is ignored while an import runs, so the page isn't freed under it.
        window.CloseRequested += () => { if (!page.Busy) window.QueueFree(); };
        page.Imported += () =>
        {
            window.QueueFree();
            Report(LoadAsync(_pluginsDirectory));
        };
        AddChild(window);
        window.PopupCentered();
    }

    /// <summary>Puts a job's failure in the status, not in a fault nobody waits for.</summary>
    private Task Report(Task task) => BackgroundTask.Report(task, e => _status.Text = e.Message);

    // --- the list -------------------------------------------------------------

    /// <summary>
    /// Rebuilds the list from the filters. A blank search and "all types" lists what
    /// the catalogue knows about; anything else narrows it.
    /// </summary>
    private void Populate()
    {
        _list.Clear();
        _rows.Clear();
        if (_catalog is null) return;

        // Ids above 0 are types, offset by one from _typeNames; "All types" gives no type filter.
        string type = _types.GetSelectedId() is > 0 and int selected ? _typeNames[selected - 1] : null;
        string search = _search.Text.Trim();

        var scriptHit = new Dictionary<RecordId, string>();
        // Script text is searched only from three characters up. Only a node's first hit is kept.
        if (search.Length >= 3 && _quests is not null)
            foreach (var (node, index) in _quests.FindText(search))
            {
                if (scriptHit.ContainsKey(node)) continue;
                if (_catalog.Plugins.TryGet<DialogueRecord>(node) is { } dialogue)
                    scriptHit[node] = $"node {index}: {dialogue.Nodes[index].Text.Replace('\n', ' ')}";
            }

        var root = _list.CreateItem();
        foreach (CatalogEntry entry in _catalog.Entries)
        {
            // A script hit lists the record even when its ID and summary don't match, but the type
            // filter still applies.
            string line = scriptHit.GetValueOrDefault(entry.Id);
            if (type is not null && entry.Id.Type != type) continue;
            if (line is null && !Matches(entry, search)) continue;

            var row = _list.CreateItem(root);
            string id = entry.Id.ToString();
            row.SetText(0, id);
            row.SetTooltipText(0, id);
            row.SetText(1, entry.Borg?.ToString(CultureInfo.InvariantCulture) ?? "");
            row.SetTextAlignment(1, HorizontalAlignment.Right);
            row.SetText(2, line ?? entry.Summary);
            row.SetTooltipText(2, line ?? entry.Summary);
            row.SetMetadata(0, id);
            _rows[entry.Id] = row;
        }

        // The open record stays highlighted through a rebuild, via SelectRow so that no navigation
        // fires.
        if (_current is RecordId current && _rows.TryGetValue(current, out TreeItem currentRow))
            SelectRow(currentRow);
        _status.Text = $"{_rows.Count:N0} of {_catalog.Entries.Count:N0} records and assets";
    }

    /// <summary>Matches a Borg index, or a word anywhere in the ID or the summary.</summary>
    private static bool Matches(CatalogEntry entry, string search)
    {
        if (search.Length == 0) return true;
        return entry.Id.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)
            || entry.Summary.Contains(search, StringComparison.OrdinalIgnoreCase)
            || (entry.Borg?.ToString(CultureInfo.InvariantCulture).StartsWith(search, StringComparison.Ordinal) ?? false);
    }

    private void Submit(string text)
    {
        // A typed ID wins. Otherwise Enter opens the list's only row, and does nothing when there
        // are none or several.
        if (RecordId.TryParse(text.Trim(), out RecordId id)) Navigate(id);
        else if (_rows.Count == 1) Navigate(_rows.Keys.First());
    }

    private void SelectRow(TreeItem row)
    {
        _selecting = true;
        row.Select(0);
        _list.ScrollToItem(row, true);
        _selecting = false;
    }

    /// <summary>
    /// A link from a record: to the Preview tab, because that's where it came from.
    /// Links in the atlas go through Explore, which stays put.
    /// </summary>
    private void FollowLink(RecordId id)
    {
        _tabs.CurrentTab = 0;
        Navigate(id);
    }

    /// <summary>Opens what an atlas tile names, leaving the tab as it is.</summary>
    private void Explore(RecordId id) => Navigate(id);

    private void Navigate(RecordId id)
    {
        // Opening the current record again adds no history entry.
        if (_current == id) return;
        // Anything after the current position is dropped. With [a, b, c] at position 0, opening d
        // leaves [a, d] at position 1.
        _history.RemoveRange(_position + 1, _history.Count - _position - 1);
        _history.Add(id);
        _position = _history.Count - 1;
        Go(id);
    }

    private void Step(int by)
    {
        int next = _position + by;
        if (next < 0 || next >= _history.Count) return;
        _position = next;
        Go(_history[next]);
    }

    private void Go(RecordId id)
    {
        UpdateHistoryButtons();
        // A record the filters hide, or one not in the catalogue, leaves nothing highlighted.
        if (_rows.TryGetValue(id, out TreeItem row)) SelectRow(row);
        else _list.DeselectAll();
        // Report keeps a failed preview in the status; OpenAsync awaits this task.
        _showing = Report(ShowAsync(id));
    }

    private void UpdateHistoryButtons()
    {
        _back.Disabled = _position <= 0;
        _forward.Disabled = _position >= _history.Count - 1;
    }

    // --- the preview ----------------------------------------------------------

    private void ShowNothing(string text)
    {
        _header.Text = text;
        // No JSON, no setters and no links: an empty fields view.
        _fields.Show(null, _ => [], _ => false);
        _usedBy.Clear();
        // Drops any count from the previous record's title.
        _tabs.SetTabTitle(2, UsedBy);
        SetPreview(new Label { Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart });
    }

    private static string Welcome(PluginCatalog catalog)
    {
        string plugins = string.Join(", ", catalog.Plugins.Plugins.Select(p =>
            p.Manifest.Import is null ? p.Manifest.Id
                : $"{p.Manifest.Id} ({p.Manifest.Name}, imported from {p.Manifest.Import.RomVersion} by importer " +
                  $"{p.Manifest.Import.Importer}, {((p.Manifest.Import.Options ?? ImportOptions.Default).FixMushroom ? "the mushroom fixed" : "the mushroom not fixed")}, " +
                  $"{((p.Manifest.Import.Options ?? ImportOptions.Default).WeldSeams ? "the seams welded" : "the seams not welded")})"));
        int conflicts = catalog.Plugins.Conflicts.Count();
        string conflictNote = conflicts == 0 ? ""
            : $" {conflicts:N0} {(conflicts == 1 ? "field is" : "fields are")} patched by more than one plugin (dradalia conflicts lists them).";
        return $"Loaded {plugins}.{conflictNote} Pick a record, or type an ID such as aidyn:mapset/0 and press Enter.";
    }

    private async Task ShowAsync(RecordId id)
    {
        CatalogEntry entry;
        JsonObject json;
        PluginCatalog catalog;
        PluginSet plugins;
        IReadOnlyList<RecordReference> references;
        // Objects live inside their map's record, so they're read from there.
        bool voxel = id.Type == "voxel";

        catalog = _catalog;
        if (catalog is null) return;
        // Set before any await, so a later Navigate sees this id as current and the check after
        // the preview can tell if the user moved on.
        _current = id;
        plugins = catalog.Plugins;
        entry = catalog.Find(id);
        // The whole map's record is read for its object.
        json = voxel ? MapObjects.Json(plugins, id) : plugins.GetJson(id);
        references = catalog.ReferencesTo(id);
        _header.Text = voxel ? ObjectHeader(catalog, id, json) : Header(catalog, id, entry, json, references.Count);
        _fields.Show(json, field => voxel
            ? plugins.Setters(MapRecord.MapOf(id), $"objects[{MapRecord.IndexOf(id)}].{field}")
            : plugins.Setters(id, field),
            // An object names its actor, and that's not in the catalogue.
            other => catalog.Find(other) is not null || other.Type == "voxel");
        ShowUsedBy(catalog, references);

        if (_quests is not null)
        {
            _atlas.Show(catalog, _quests, id, Explore);
            // The tab shows a count only when the atlas has entries.
            _tabs.SetTabTitle(3, _atlas.Count == 0 ? Atlas : $"{Atlas} ({_atlas.Count:N0})");
        }

        SetPreview(new Label { Text = "Loading…" });
        object content = await BuildPreviewAsync(catalog, id, entry, json);

        if (_current != id || _catalog != catalog) return; // the user moved on, or another load won
        switch (content)
        {
            case Control control:
                SetPreview(control);
                break;
            // Map previews need the model cache, which only a finished load provides.
            case MapSetView.Focus focus when _models is not null:
                SetPreview(_map);
                await _map.ShowAsync(catalog, _models, _game, focus);
                break;
            case (byte[] glb, string asset, string copied):
                SetPreview(_model);
                // Empty strings in the tuple stand for no animation and no note.
                _model.Show(glb, asset.Length > 0 ? asset : null, copied.Length > 0 ? copied : null,
                    id.Type == "actor" ? plugins.TryGet<ActorRecord>(id) : null);
                break;
        }
    }

    private static string Header(PluginCatalog catalog, RecordId id, CatalogEntry entry, JsonObject json, int usedBy)
    {
        var lines = new List<string> { id + (entry?.Borg is int borg ? $" · Borg {borg}" : "") };
        if (json is not null)
        {
            string definer = catalog.Plugins.DefinedBy(id);
            IReadOnlyList<string> patchers = catalog.Plugins.Patchers(id);
            lines.Add($"Defined by {definer}" + (patchers.Count > 0 ? ", patched by " + string.Join(", ", patchers) : ""));
        }
        foreach (AssetFile a in entry?.Assets ?? [])
            lines.Add($"{a.Extension} asset from {a.Plugin}, {new FileInfo(a.Path).Length:N0} bytes");
        if (entry is null) lines.Add(usedBy > 0 ? "No plugin has this record yet, but records name it." : "No plugin has this record.");
        else if (entry.Summary.Length > 0) lines.Add(entry.Summary);
        return string.Join("\n", lines);
    }

    /// <summary>The object's own data, then the map's: one object has no file of its own.</summary>
    private static string ObjectHeader(PluginCatalog catalog, RecordId id, JsonObject json)
    {
        RecordId map = MapRecord.MapOf(id);
        if (json is null) return $"{id}\nNo plugin has this map object.";
        return $"{id}\n{catalog.Describe(id)}\n" +
               $"Object {MapRecord.IndexOf(id)} of {map}, defined by {catalog.Plugins.DefinedBy(map)}";
    }

    private void ShowUsedBy(PluginCatalog catalog, IReadOnlyList<RecordReference> references)
    {
        _usedBy.Clear();
        var root = _usedBy.CreateItem();
        var byRecord = references.GroupBy(r => r.From).ToList();
        foreach (var group in byRecord)
        {
            var paths = group.Select(r => r.Path).ToList();
            var row = _usedBy.CreateItem(root);
            row.SetText(0, group.Key.ToString());
            row.SetMetadata(0, group.Key.ToString());
            row.SetText(1, paths.Count <= 3 ? string.Join(", ", paths) : $"{string.Join(", ", paths.Take(3))} and {paths.Count - 3:N0} more");
            row.SetTooltipText(1, string.Join("\n", paths.Take(40)) + (paths.Count > 40 ? "\n…" : ""));
            row.SetText(2, catalog.Find(group.Key)?.Summary ?? "");
        }
        _tabs.SetTabTitle(2, byRecord.Count == 0 ? UsedBy : $"{UsedBy} ({byRecord.Count:N0})");
    }

    // Decided on the plugin's data, never its file names, so a patch's replacement
    // script, flag or journal gets the same panel its original did.
    /// <returns>
    /// A <see cref="MapSetView.Focus"/> the tab draws itself; a panel; a
    /// <c>(glb, animation, note)</c> tuple from the bytes of a GLB; or a message.
    /// </returns>
    private async Task<object> BuildPreviewAsync(PluginCatalog catalog, RecordId id, CatalogEntry entry, JsonObject json)
    {
        var plugins = catalog.Plugins;

        if (id.Type is "flag" or "journal")
            return _game is null ? Message("These plugins are too old for a game: import the ROM again.")
                                 : new FlagPanel(catalog, _game, id, FollowLink);

        if (id.Type == "dialogue" && plugins.TryGet<DialogueRecord>(id) is { } record)
            return new ScriptPanel(catalog, _game, _rules, _items, record, FollowLink);

        // An entity without character rules falls through to the generic previews.
        if (id.Type == "entity" && plugins.TryGet<EntityRecord>(id) is { } entity && _rules is not null)
            return new CharacterPanel(catalog, _game, entity, _rules, _items, FollowLink);

        if (_items is { } items)
        {
            if (id.Type is "weapon" or "armor" or "item" && items.TryGet(id) is { } thing)
                return new ItemPanel(catalog, _game, _rules, items, thing, FollowLink);

            if (id.Type == "shop" && plugins.TryGet<ShopRecord>(id) is { } shop)
                return new ShopPanel(catalog, _game, _rules, items, shop, FollowLink);

            if (id.Type == "loot" && plugins.TryGet<LootRecord>(id) is { } loot)
                return new LootPanel(catalog, _game, items, loot, FollowLink);

            if (id.Type == "recipe" && plugins.TryGet<RecipeRecord>(id) is { } recipe)
                return new RecipePanel(catalog, _game, _rules, items, recipe, FollowLink);

            // The party tab is offered only when the rules exist and the plugins hold font 0.
            if (id.Type == "inventory" && _rules is { } rules && plugins.Contains(RecordId.Decimal("font", 0)))
                return new PartyTabPanel(catalog, _game, rules, items);
        }

        // An actor's asset is its scene, playing the animation of its initial state.
        if (id.Type == "actor" && json is not null)
        {
            if (json["scene"]?.GetValue<string>() is { } sceneText && RecordId.TryParse(sceneText, out RecordId scene)
                && plugins.FindAsset(scene, "glb") is { } sceneFile)
            {
                // A record without initialState shows state 0.
                int state = (int?)json["initialState"] ?? 0;
                string animate = json["states"]?[state]?["animation"]?.GetValue<string>() is { } animText
                    && RecordId.TryParse(animText, out RecordId animation)
                    ? SceneNames.Animation(Convert.ToInt32(animation.Key, 16)) : "";
                string notes = $"Scene {scene.Key}, in its initial state ({state}).";
                if (json["head"] is not null) notes += " Its head isn't drawn here yet.";
                // The tuple is (glb bytes, animation, notes), matching the case in ShowAsync.
                return (await File.ReadAllBytesAsync(sceneFile), animate, notes);
            }
            return Message("The actor's scene has no asset.");
        }

        // Map sets, maps and their objects open in the map view.
        if (MapFocus(plugins, id) is { } focus) return focus;

        // A record's own GLB comes before its PNG. A map's GLB is its collision.
        AssetFile glb = entry?.Asset("glb");
        if (glb is not null)
            return (await File.ReadAllBytesAsync(glb.Path),
                    "", id.Type == "map" ? "Collision, in the chunk's own coordinates." : "");
        AssetFile png = entry?.Asset("png");
        if (png is not null)
            return await LoadPngAsync(png.Path) is { } picture
                ? ImageGallery.Create([new ImageGallery.Item($"{picture.GetWidth()}×{picture.GetHeight()}", picture)])
                : Message("Godot couldn't read the PNG.");

        // Last, a record with no asset of its own shows the pictures it names.
        if (json is not null && await ImagesNamedAsync(catalog, json) is { Count: > 0 } named)
            return ImageGallery.Create(named);

        // An empty message when no plugin has the record, since the header already says so.
        return Message(json is null ? "" : "No preview for this type. See the fields.");
    }

    private static Label Message(string text) => new() { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };

    /// <summary>The pixels off the main thread, where the decode belongs.</summary>
    private static Task<Image> LoadPngAsync(string path) => Task.Run(() => Png.Load(path));

    /// <summary>
    /// Resolves every image and texture record a JSON body names to its PNG, so any
    /// record naming pictures gets them as a gallery, each once with its first path.
    /// </summary>
    private async Task<List<ImageGallery.Item>> ImagesNamedAsync(PluginCatalog catalog, JsonObject json)
    {
        var records = new List<(RecordId Id, string Path, int Uses)>();
        foreach ((string path, RecordId target) in Links(json, ""))
            if (target.Type is "image" or "texture" && catalog.Find(target)?.Asset("png") is not null)
            {
                // One entry per image, with the first path that named it and a count. A texture
                // named at a.x and at b[2] is labelled "a.x and 1 more".
                int at = records.FindIndex(r => r.Id == target);
                if (at < 0) records.Add((target, path, 1));
                else records[at] = records[at] with { Uses = records[at].Uses + 1 };
            }

        var items = new List<ImageGallery.Item>();
        foreach (var (target, path, count) in records)
            if (await LoadPngAsync(catalog.Find(target).Asset("png").Path) is { } picture)
            {
                string label = count > 1 ? $"{path} and {count - 1} more" : path;
                items.Add(new ImageGallery.Item(label, picture,
                    () => FollowLink(target), $"{target}. Click to open."));
            }
        return items;
    }

    /// <summary>Every record ID in a JSON body, with the path that names it.</summary>
    private static IEnumerable<(string Path, RecordId Id)> Links(JsonNode node, string path)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o)
                {
                    // The top-level "id" is the record's own ID, not a link.
                    if (key == "id" && path.Length == 0) continue; // the node's own
                    foreach (var link in Links(value, path.Length == 0 ? key : $"{path}.{key}")) yield return link;
                }
                break;
            case JsonArray a:
                for (int i = 0; i < a.Count; i++)
                    foreach (var link in Links(a[i], $"{path}[{i}]")) yield return link;
                break;
            // Any string that parses as a record ID counts as a link, whatever its key.
            case JsonValue v when v.TryGetValue(out string text) && RecordId.TryParse(text, out RecordId id):
                yield return (path, id);
                break;
        }
    }

    /// <summary>
    /// A map set whole; a map or map object with the chunks around its own, the object
    /// selected. Null for anything else, or for a map no set places.
    /// </summary>
    private static MapSetView.Focus MapFocus(PluginSet plugins, RecordId id)
    {
        if (id.Type == "mapset")
        {
            var set = plugins.TryGet<MapSetRecord>(id);
            return set is null ? null : new MapSetView.Focus(set, set.Chunks);
        }
        if (id.Type is not ("map" or "voxel")) return null;

        RecordId map = id.Type == "map" ? id : MapRecord.MapOf(id);
        // Null when no map set places the map, and then no map focus is built.
        MapPlace place = MapPlacements.For(plugins).First(map);
        if (place is null) return null;
        // The chunk and its neighbours one row or column away: at most a 3×3 block of nine.
        var chunks = place.Set.Chunks.Where(c => Math.Abs(c.Row - place.Chunk.Row) <= 1
                                              && Math.Abs(c.Column - place.Chunk.Column) <= 1).ToList();
        return new MapSetView.Focus(place.Set, chunks,
                                    place.Chunk, id.Type == "voxel" ? id : null);
    }

    /// <summary>Swaps whatever the open record put in the preview area, and frees it.</summary>
    private void SetPreview(Control content)
    {
        foreach (Node child in _preview.GetChildren())
        {
            _preview.RemoveChild(child);
            // The model and map views are reused across records, so they are only detached here.
            // _Notification frees them if they end up outside the tree.
            if (!ReferenceEquals(child, _model) && !ReferenceEquals(child, _map)) child.QueueFree();
        }
        if (!ReferenceEquals(content, _model)) _model.Clear(); // keep it drawing while Fields is shown
        _preview.AddChild(content);
    }
}
