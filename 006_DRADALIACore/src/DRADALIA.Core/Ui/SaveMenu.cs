using System.IO;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The save and load page of the system menu: one save to a page, paged through sideways with
/// a slide, and its actions under it. Choosing asks for a save or a load through
/// <see cref="Request"/> and <see cref="Target"/>, which the menu's owner carries out and answers
/// with <see cref="Saved"/> or <see cref="Failed"/>.
/// </summary>
public sealed class SaveMenu
{
    public const int SlideFrames = 16;
    public static readonly Rgba BlankColor = new(150, 120, 110, 255);

    public const string SaveLabel = "Save", LoadLabel = "Load", BackLabel = "Back";
    public const string NewSave = "New Save", NoSaves = "No Saved Games";
    public const string Overwrite = "Overwrite this save?", Yes = "Yes", No = "No";

    private readonly PluginSet _plugins;
    private readonly string _folder;
    private readonly Func<string, IReadOnlyList<SaveSlot>> _list;

    private SaveMenu(PluginSet plugins, bool saving, string folder, Func<string, IReadOnlyList<SaveSlot>> list)
    {
        _plugins = plugins;
        Saving = saving;
        _folder = folder;
        _list = list;
        Actions = new([saving ? SaveLabel : LoadLabel, BackLabel]);
        Load();
    }

    public static SaveMenu From(PluginSet plugins, bool saving, string folder,
        Func<string, IReadOnlyList<SaveSlot>>? listSaves = null) =>
        new(plugins, saving, folder, listSaves ?? SaveSlot.List);

    public bool Saving { get; }

    /// <summary>The pages: on the save page a blank one first, for a new save.</summary>
    public IReadOnlyList<SaveSlot?> Slots { get; private set; } = [];

    /// <summary>The page showing.</summary>
    public int Slot { get; private set; }

    public MenuList<string> Actions { get; }
    public MenuPulse Pulse { get; } = new(1, 20);
    public MenuOverlay Overlay { get; } = new();
    public MenuChoice? Choice => Overlay.Choice;

    /// <summary>The page being slid away from, while it slides.</summary>
    public MenuSlide<int>? Slide { get; private set; }
    public bool Sliding => Slide is not null;

    public SaveRequest Request { get; private set; }

    /// <summary>The file the request is for.</summary>
    public string? Target { get; private set; }

    public bool Closed { get; private set; }

    private void Load()
    {
        IReadOnlyList<SaveSlot?> saves = _list(_folder);
        Slots = Saving ? [null, .. saves] : saves;
        Slot = Math.Clamp(Slot, 0, Math.Max(0, Slots.Count - 1));
    }

    public void Step()
    {
        Pulse.Step();
        Overlay.Step();
        if (Slide is { } slide && !slide.Step()) Slide = null;
    }

    public void MoveCursor(int by)
    {
        if (!Overlay.MoveCursor(by)) Actions.Move(by);
    }

    public void Point(int row)
    {
        if (Choice is null) Actions.Point(row);
    }

    /// <summary>Pages to the next or the previous save, stopping at the ends.</summary>
    public void Shift(int by)
    {
        if (Choice is not null || Sliding || Request != SaveRequest.None) return;
        int to = Math.Clamp(Slot + by, 0, Math.Max(0, Slots.Count - 1));
        if (to == Slot) return;
        Slide = new MenuSlide<int>(Slot, Math.Sign(by), SlideFrames, MenuTween.Ease);
        Slot = to;
    }

    public void Accept()
    {
        if (Request != SaveRequest.None || Sliding) return;
        if (Overlay.CloseMessage()) return;
        if (Choice is { } question)
        {
            bool yes = question.Choices.Cursor == 0;
            Overlay.CloseChoice();
            if (yes) Ask(SaveRequest.Save, CurrentSave!.Path);
            return;
        }
        if (Actions.Cursor != 0) { Closed = true; return; }

        SaveSlot? slot = CurrentSave;
        if (!Saving)
        {
            if (slot is { Game: not null }) Ask(SaveRequest.Load, slot.Path);
        }
        else if (slot is null) Ask(SaveRequest.Save, NewPath());
        else Overlay.Ask(MenuChoice.Question(Overwrite, [Yes, No]));
    }

    public void Back()
    {
        if (Overlay.CloseMessage()) return;
        if (Choice is not null) { Overlay.CloseChoice(); return; }
        if (Request == SaveRequest.None) Closed = true;
    }

    /// <summary>The save is on disk: the pages are read again, and the page closes.</summary>
    public void Saved()
    {
        (Request, Target) = (SaveRequest.None, null);
        Load();
        Closed = true;
    }

    /// <summary>The save could not be written; why is shown.</summary>
    public void Failed(string error)
    {
        (Request, Target) = (SaveRequest.None, null);
        Overlay.Say(error);
    }

    private void Ask(SaveRequest request, string path) => (Request, Target) = (request, path);

    private SaveSlot? CurrentSave => Slots.ElementAtOrDefault(Slot);

    /// <summary>The next unused save file's name.</summary>
    private string NewPath()
    {
        for (int n = 1; ; n++)
        {
            string path = Path.Combine(_folder, $"save{n:000}{SaveFile.Extension}");
            if (!File.Exists(path) && Slots.All(s => s?.Path != path)) return path;
        }
    }

    /// <summary>What an empty page says: a new save on the save page, and on the load page that there is none.</summary>
    public string? BlankOf(int index) =>
        Slots.ElementAtOrDefault(index) is not null ? null
        : Saving ? NewSave
        : Slots.Count == 0 && index == 0 ? NoSaves : null;

    /// <summary>The save's label, else its leader's name.</summary>
    public string Name(SaveSlot slot) =>
        slot.Game is not { } game ? Path.GetFileNameWithoutExtension(slot.Path)
        : !string.IsNullOrEmpty(game.Label) ? game.Label
        : game.Party.Members.FirstOrDefault()?.Name ?? "";

    /// <summary>The time played, hours and minutes.</summary>
    public string Hours(SaveSlot slot)
    {
        if (slot.Game is not { } game) return "";
        long minutes = game.PlayTime / 60 / 60;
        return $"{minutes / 60}:{minutes % 60:00}";
    }

    /// <summary>The party's portraits, in order.</summary>
    public IReadOnlyList<RecordId> Portraits(SaveSlot slot) =>
        slot.Game is not { } game ? []
        : [.. game.Party.Members.Select(m => _plugins.TryGet<EntityRecord>(m.Entity)?.Portrait).OfType<RecordId>()];
}
