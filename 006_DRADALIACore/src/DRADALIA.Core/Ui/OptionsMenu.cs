using System.Collections.Generic;
using System.Linq;
using DRADALIA.Plugins;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Controls;
using DRADALIA.Core.Movement;
using DRADALIA.Plugins.Records;
using static DRADALIA.Core.Ui.PartyMenu;
using Binding = DRADALIA.Core.Controls.Binding;

namespace DRADALIA.Core.Ui;

/// <summary>
/// The in-game options screens: Main, Audio, Video, Enhancements, and Controls.
/// </summary>
public sealed class OptionsMenu
{
    /// <summary>
    /// Offered as 0.25x to 4x; a stored value between two shows as the nearer one.
    /// </summary>
    private static readonly float[] Sensitivities = { 0.25f, 0.5f, 0.75f, 1f, 1.5f, 2f, 3f, 4f };

    /// <summary>How long a button takes to be heard, if it is never pressed.</summary>
    public const int PromptTicks = 300;

    /// <summary>How long an outcome line stays up.</summary>
    public const int MessageTicks = 180;

    public const int Gap = 8;

    private int _messageTicks;

    public ControlDevice Device { get; private set; }

    /// <summary>Where a button prompt is, and how long until it is given up on; null when not asking.</summary>
    public ControlPrompt? Prompt { get; private set; }

    /// <summary>The refusal or outcome of the last rebinding; null when it was clean.</summary>
    public string? Message { get; private set; }

    /// <summary>
    /// The count is TicksLeft / 60 rounded up: 300 shows 5, 61 shows 2, 1 shows 1.
    /// </summary>
    public string? PromptText => Prompt is { } p
        ? $"{(p.Device == ControlDevice.Keyboard ? "Press a Key..." : "Press a Button...")} {(p.TicksLeft + 59) / 60}"
        : null;

    public string? ClearHint
    {
        get
        {
            // The hint names whatever menu_appraise is bound to on this device, and is null while
            // it is unbound.
            IReadOnlyList<string>? sources = Settings.Controls.Get("menu_appraise", Device);
            return sources is { Count: > 0 } ? Binding.Describe(sources) + ": Clear" : null;
        }
    }

    private ControlBindings Bindings => Settings.Controls;

    private List<OptionRow> ControlRows()
    {
        List<OptionRow> rows =
        [
            new OptionRow("Device", OptionKind.Choice, () => (int)Device, v =>
            {
                Device = (ControlDevice)v;
                // Every binding row captures the device, so the list is rebuilt when it changes.
                Rows.Rows = ControlRows();
            }, ["Keyboard", "Controller"]),
        ];

        Situation heading = Situation.None;
        foreach (GameControl control in GameControls.All)
        {
            // A heading label goes on the first control of each run that shares a heading. The run
            // starts from Situation.None, so leading controls under None get no label.
            string? label = control.Heading != heading ? GameControls.HeadingLabel(control.Heading) : null;
            heading = control.Heading;

            rows.Add(control.Kind == ControlKind.Sources
                ? SourcesRow(control, label)
                : BindingRow(control, label));
        }

        if (Device == ControlDevice.Keyboard)
        {
            rows.Add(new OptionRow("Mouse Sensitivity", OptionKind.Choice,
                () => NearestIndex(Sensitivities, Settings.MouseSensitivity), v => Settings.MouseSensitivity = Sensitivities[v],
                Sensitivities.Select(s => s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x").ToList(),
                GapBefore: true));
        }

        // The gap goes here only when the sensitivity row, which already carries it, is absent.
        rows.Add(new OptionRow("Reset to Defaults", OptionKind.Command, () => 0,
            _ => { Bindings.Reset(); Say("Controls Reset"); }, [], GapBefore: Device != ControlDevice.Keyboard));
        return rows;
    }

    private OptionRow BindingRow(GameControl control, string? heading) => new(
        control.Label, OptionKind.Binding, () => 0, _ => { }, [],
        Shown: () => Binding.Describe(Bindings.Get(control.Id, Device)),
        Control: control.Id, Heading: heading);

    private OptionRow SourcesRow(GameControl control, string? heading)
    {
        // Captured so the row keeps asking about the device it was built for.
        ControlDevice device = Device;
        List<string> allowed = control.AllowedOn(device).ToList();

        // Every subset of the allowed sources, taken from its bitmask: two sources A and B give
        // {}, {A}, {B}, {A, B}. The empty set is dropped for an essential control. OrderBy is
        // stable, so sets of equal size keep mask order.
        List<List<string>> sets = Enumerable.Range(0, 1 << allowed.Count)
            .Select(mask => allowed.Where((_, i) => (mask & (1 << i)) != 0).ToList())
            .Where(set => set.Count > 0 || !control.Essential)
            .OrderBy(set => set.Count)
            .ToList();

        // SequenceEqual is order-sensitive, so a binding held in a different order, or one not in
        // the list, shows as the first entry.
        return new OptionRow(control.Label, OptionKind.Choice,
            Get: () => Math.Max(0, sets.FindIndex(set => set.SequenceEqual(Bindings.Get(control.Id, device)))),
            Set: v => Report(Bindings.SetSources(control.Id, device, sets[v])),
            Values: [.. sets.Select(Binding.Describe)],
            Link: default, GapBefore: false, Shown: null, Control: control.Id, Heading: heading);
    }

    /// <summary>Starts a prompt on a binding row or runs a command row; true when it was consumed.</summary>
    private bool AcceptOnControls()
    {
        switch (Rows.Current)
        {
            case { Kind: OptionKind.Binding, Control: { } control }:
                Prompt = new ControlPrompt(control, Device, PromptTicks);
                Message = null;
                return true;
            case { Kind: OptionKind.Command } row:
                row.Set(0);
                Changed = true;
                Settings.Notify();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Files the key or button on offer; true when it was a usable one.</summary>
    public bool Bind(string binding)
    {
        // A refused key leaves the prompt open for another try.
        if (Prompt is not { } prompt || Binding.DeviceOf(binding) != prompt.Device || Binding.Reserved.Contains(binding))
            return false;

        // The prompt closes before the rebind is reported, whatever its outcome.
        Prompt = null;
        Report(Bindings.Rebind(prompt.Control, prompt.Device, binding));
        return true;
    }

    /// <summary>Unbinds the action the cursor is on; true when there was one.</summary>
    public bool Clear()
    {
        if (Prompt is not null || Rows.Current is not { Kind: OptionKind.Binding, Control: { } control })
            return false;

        Report(Bindings.Clear(control, Device));
        return true;
    }

    private void Report(BindResult result)
    {
        // A refusal is shown first, otherwise the controls the binding was taken from. With
        // neither, the message is cleared.
        Say(result.Refusal ?? (result.TakenFrom.Count > 0 ? "Taken From " + string.Join(", ", result.TakenFrom) : null));
        // Only a completed change marks the menu changed and notifies listeners.
        if (!result.Done)
            return;

        Changed = true;
        Settings.Notify();
    }

    private void Say(string? message)
    {
        Message = message;
        _messageTicks = message is null ? 0 : MessageTicks;
    }

    private void StepPrompt()
    {
        // A prompt lasts PromptTicks steps and goes away on the step that would bring it to 0.
        if (Prompt is { } prompt)
            Prompt = prompt.TicksLeft > 1 ? prompt with { TicksLeft = prompt.TicksLeft - 1 } : null;

        // Each Say restarts the count; a null message sets it to 0, so nothing is cleared later.
        if (_messageTicks > 0 && --_messageTicks == 0)
            Message = null;
    }

    /// <summary>The cursor line's running colour.</summary>
    public Rgba HighlightNow => Pulse.Now(TextColor, HighlightColor);

    public static readonly Rgba TextColor = PartyMenu.TextColor;

    public static readonly Rgba HighlightColor = new(103, 70, 60, 15);

    public static readonly Rgba BarEmpty = new(100, 100, 100, 63);

    /// <summary>The cursor line colour, on its own count and swelling a little slower than a menu usually does.</summary>
    public MenuPulse Pulse { get; } = new(1, 20, 20);
    private static readonly int[] Samples = { 0, 2, 4, 8 };
    private static readonly int[] UiLines = { 240, 360, 480 };

    private static readonly int[] RenderLineCounts = { 240, 480 };
    private static readonly float[] Scales = { 0.5f, 0.75f, 1f, 1.5f, 2f };

    /// <summary>
    /// The render choices in the order the row offers them, on one line count so use
    /// switches from one with Up or Down rather than two.
    /// </summary>
    private static readonly (int Lines, float Scale)[] Renders =
        [.. RenderLineCounts.Select(l => (Lines: l, Scale: 1f)), .. Scales.Select(f => (Lines: 0, Scale: f))];

    /// <summary>
    /// -1 follows the display and 0 means no limit.
    /// </summary>
    private static readonly int[] FrameRates = { -1, 30, 60, 90, 120, 144, 0 };

    private static readonly (int Width, int Height)[] WindowSizes =
        { (640, 480), (960, 720), (1280, 720), (1280, 960), (1600, 900), (1600, 1200), (1920, 1080), (2560, 1440), (2880, 2160), (3840, 2160) };

    private static readonly float[] ObjectDistances = { 1f, 2f, 3f };
    private static readonly float[] PrecipitationDensities = { 1f, 2f, 4f, 8f };
    private static readonly UiFilter[] Filters = { UiFilter.Pixels, UiFilter.Smooth, UiFilter.VideoOut };

    private readonly bool _inGame;
    private ScreenInfo _screen;

    /// <param name="inGame">Adds the rename action, which only makes sense with a character being played.</param>
    public OptionsMenu(Settings settings, bool inGame, ScreenInfo? screen = null)
    {
        Settings = settings;
        _inGame = inGame;
        _screen = screen ?? ScreenInfo.Default;
        Rows = new MenuList<OptionRow>(MainRows(), int.MaxValue);
    }

    public Settings Settings { get; }
    public OptionsPage Page { get; private set; }
    public MenuList<OptionRow> Rows { get; }

    /// <summary>
    /// Set the moment anything is changed. Opening a child screen and coming back does
    /// not clear it, so Esc knows to write the changes out rather than forget them.
    /// </summary>
    public bool Changed { get; private set; }

    public void Step() { Pulse.Step(); StepPrompt(); }

    /// <summary>Up or Down, over the rows given both directions, except while choosing what a key does.</summary>
    public void MoveCursor(int by)
    {
        if (Prompt is null)
            Rows.Move(by);
    }

    /// <summary>A copy on its own, so a dialog can be answered against a child screen without this one hearing about it.</summary>
    public OptionsMenu Copy()
    {
        // Device, page and cursor are carried over; Changed and any open prompt are not.
        OptionsMenu copy = new(Settings, _inGame, _screen) { Device = Device };
        if (Page != OptionsPage.Main)
            copy.Open(Page);
        copy.Rows.Point(Rows.Cursor);
        return copy;
    }

    public void Refresh(ScreenInfo screen)
    {
        _screen = screen;
        // Only the video rows read the screen.
        if (Page == OptionsPage.Video)
            Rows.Rows = VideoRows();
    }

    /// <summary>The row the mouse is over; ignored while choosing a key, which the mouse cannot answer.</summary>
    public void Point(int row)
    {
        if (Prompt is null)
            Rows.Point(row);
    }

    public bool OnVolume => Rows.Current?.Kind == OptionKind.Volume;

    /// <summary>
    /// Turns the value under the cursor. The change applies at once, the way the sliders
    /// behind this screen respond as they are dragged. A choice wraps the way the party
    /// menu's rows do; a volume stops at its ends, because that is what it does there.
    /// </summary>
    public void Change(int by)
    {
        // Links, commands and bindings have no value to turn, and nothing moves during a prompt.
        if (Prompt is not null || Rows.Current is not { } row || row.Kind is OptionKind.Link or OptionKind.Command or OptionKind.Binding)
            return;

        // A row of 3 values at 0, turned by -1, becomes 2; a volume at 100 turned up stays 100.
        int value = row.Kind == OptionKind.Volume
            ? Math.Clamp(row.Value + by, 0, 100)
            : ((row.Value + by) % row.Steps + row.Steps) % row.Steps;

        // Turning a volume against its end sets and notifies nothing.
        if (value == row.Value)
            return;

        row.Set(value);
        Changed = true;

        // The video rows change shape with the display mode, so they are rebuilt after each
        // change.
        if (Page == OptionsPage.Video)
            Rows.Rows = VideoRows();

        Settings.Notify();
    }

    /// <summary>Accepting follows the link to the page, and leaves that of itself.</summary>
    public OptionLink? Accept()
    {
        // A prompt swallows accept, and a binding or command row handles it itself.
        if (Prompt is not null || AcceptOnControls())
            return null;

        // A choice row steps to its next value, wrapping after the last.
        if (Rows.Current is { Kind: OptionKind.Choice }) { Change(1); return null; }
        if (Rows.Current is not { } row || row.Link is not { } link) return null;
        // A page link opens here; any other link goes back to the caller.
        if (PageOf(link) is { } page) Open(page); else return link;
        return null;
    }

    /// <summary>Backs out one page level; false from the main page, where the menu itself does it.</summary>
    public bool Back()
    {
        // Back during a prompt is consumed but leaves the prompt to run out.
        if (Prompt is not null)
            return true;

        if (Page == OptionsPage.Main)
            return false;

        // If no row links to the page just left, FindIndex gives -1 and Point clamps it to the
        // first row.
        OptionsPage from = Page;
        Open(OptionsPage.Main);

        // Back on the row of the page just left.
        Rows.Point(Rows.Rows.ToList().FindIndex(r => r.Link is { } l && PageOf(l) == from));
        return true;
    }

    private static OptionsPage? PageOf(OptionLink link) => link switch
    {
        OptionLink.Audio => OptionsPage.Audio,
        OptionLink.Video => OptionsPage.Video,
        OptionLink.Enhancements => OptionsPage.Enhancements,
        OptionLink.Controls => OptionsPage.Controls,
        _ => null,
    };

    private void Open(OptionsPage page)
    {
        Page = page;
        Rows.Rows = page switch
        {
            OptionsPage.Audio => AudioRows(),
            OptionsPage.Video => VideoRows(),
            OptionsPage.Enhancements => EnhancementRows(),
            OptionsPage.Controls => ControlRows(),
            _ => MainRows(),
        };
        // Each page opens on its first row with the pulse restarted.
        Rows.Point(0);
        Pulse.Reset();
    }

    /// <summary>
    /// The pages, and with a character being played a Rename Character row after them.
    /// </summary>
    private List<OptionRow> MainRows() =>
    [
        Link("Audio", OptionLink.Audio),
        Link("Video", OptionLink.Video),
        Link("Enhancements", OptionLink.Enhancements),
        Link("Controls", OptionLink.Controls),
        .. _inGame ? new[] { Link("Rename Character", OptionLink.RenameCharacter, gapBefore: true) } : Array.Empty<OptionRow>(),
    ];

    /// <summary>Goes to another screen and takes nothing itself; no page to open comes back with one to show.</summary>
    private static OptionRow Link(string label, OptionLink link, bool gapBefore = false) =>
        new(label, OptionKind.Link, () => 0, _ => { }, [], Link: link, GapBefore: gapBefore);

    private List<OptionRow> AudioRows()
    {
        Settings settings = Settings;
        return
        [
            new OptionRow("Sound Volume", OptionKind.Volume, () => settings.SoundVolume, v => settings.SoundVolume = v, []),
            new OptionRow("Music Volume", OptionKind.Volume, () => settings.MusicVolume, v => settings.MusicVolume = v, []),
        ];
    }

    private List<OptionRow> VideoRows()
    {
        Settings settings = Settings;
        (int width, int height) = Output();

        // In fullscreen the size row shows the current output size as its one fixed value.
        return
        [
            Choice("Display", ["Windowed", "Fullscreen"], () => settings.Fullscreen ? 1 : 0, v => settings.Fullscreen = v == 1),

            // Re-pointed at its own count by Refresh rather than moved here, so one setting never reaches into another's cursor.
            settings.Fullscreen
                ? Choice("Window Size", [Size((width, height))], () => 0, _ => { })
                : WindowSizeRow(Restored()),

            Choice("Render Resolution",
                [.. Renders.Select(r => r.Lines > 0 ? $"{r.Lines}p" : $"{r.Scale * 100f:0}%")],
                () =>
                {
                    // A WorldLines of 0 or less means a scale is chosen: 1.5x is index 2 + 3 = 5.
                    if (settings.WorldLines <= 0)
                        return RenderLineCounts.Length + NearestIndex(Scales, settings.RenderScale);

                    int at = Array.FindIndex(Renders, r => r.Lines == settings.WorldLines);
                    // An unlisted line count shows as the first entry.
                    return at >= 0 ? at : 0;
                },
                v => (settings.WorldLines, settings.RenderScale) = Renders[v]),

            Choice("Frame Rate Limit",
                [.. FrameRates.Select(r => r switch { -1 => "Display", 0 => "Unlimited", _ => $"{r} FPS" })],
                () => { int at = Array.IndexOf(FrameRates, settings.FrameRateLimit); return at >= 0 ? at : 0; },
                v => settings.FrameRateLimit = FrameRates[v]),

            Choice("V-Sync", ["On", "Off"], () => settings.VSync ? 0 : 1, v => settings.VSync = v == 0),

            Choice("Anti-Aliasing", ["Off", "2x", "4x", "8x"],
                () => { int at = Array.IndexOf(Samples, settings.Antialiasing); return at >= 0 ? at : 0; },
                v => settings.Antialiasing = Samples[v]),
        ];
    }

    /// <summary>
    /// What the game is set to draw into, which is not the monitor's resolution once
    /// the window is smaller than the screen or the display is not its native size.
    /// Falls back to the monitor for Settings that were never filled in, so a screen
    /// with nothing to say still opens on something sensible.
    /// </summary>
    private (int Width, int Height) Output()
    {
        Settings? settings = Settings;
        // Fullscreen takes the screen size, maximized takes the window size, and otherwise the
        // restored size is used.
        return settings?.Fullscreen == true
            ? (_screen.Width, _screen.Height)
            : settings?.Maximized == true
                ? (_screen.WindowWidth, _screen.WindowHeight)
                : Restored();
    }

    /// <summary>The size the window comes back at once no longer maximized; the monitor's own size until one has been chosen.</summary>
    private (int Width, int Height) Restored()
    {
        Settings? settings = Settings;
        // A stored size with a width or height of 0 or less falls back to the screen's window
        // size.
        return settings is not null && settings.WindowWidth > 0 && settings.WindowHeight > 0
            ? (settings.WindowWidth, settings.WindowHeight)
            : (_screen.WindowWidth, _screen.WindowHeight);
    }

    /// <summary>
    /// What the window can be, least to most, and whatever produced the one it is at
    /// now added in place so the cursor still has it. The largest the usable area will
    /// hold is Maximized, which is its own entry now, after them.
    /// </summary>
    private OptionRow WindowSizeRow((int Width, int Height) window)
    {
        Settings settings = Settings;

        // Only sizes that fit the usable area are offered.
        List<(int Width, int Height)> sizes = WindowSizes
            .Where(w => w.Width <= _screen.UsableWidth && w.Height <= _screen.UsableHeight)
            .ToList();

        // The current size is added when missing, so Get can find it.
        if (!sizes.Contains(window))
            sizes.Add(window);

        // Ordered by area, smallest first.
        sizes.Sort((a, b) => (a.Width * a.Height).CompareTo(b.Width * b.Height));

        // Maximized is the entry after the sizes, at index sizes.Count.
        return Choice("Window Size", [.. sizes.Select(Size), "Maximized"],
            () => settings.Maximized ? sizes.Count : sizes.IndexOf(window),
            v =>
            {
                if (v == sizes.Count)
                    settings.Maximized = true;
                else
                    (settings.Maximized, settings.WindowWidth, settings.WindowHeight) = (false, sizes[v].Width, sizes[v].Height);
            });
    }

    private static string Size((int Width, int Height) size) => $"{size.Width}x{size.Height}";

    private List<OptionRow> EnhancementRows()
    {
        Settings settings = Settings;

        return
        [
            Choice("Draw Distance", ["Original", "Extended"],
                () => settings.ExtendedDrawDistance ? 1 : 0, v => settings.ExtendedDrawDistance = v == 1),
            Choice("Object Distance", ["Original", "2x", "3x"],
                () => NearestIndex(ObjectDistances, settings.ObjectDistance), v => settings.ObjectDistance = ObjectDistances[v]),
            Choice("Model Detail", ["Original", "Highest"],
                () => settings.NearestDetail ? 1 : 0, v => settings.NearestDetail = v == 1),
            Choice("Rain and Snow", ["Original", "2x", "4x", "8x"],
                () => NearestIndex(PrecipitationDensities, settings.PrecipitationDensity), v => settings.PrecipitationDensity = PrecipitationDensities[v]),
            Choice("Menu Size", ["Original", "Smaller", "Smallest"],
                () => { int at = Array.IndexOf(UiLines, settings.UiLines); return at >= 0 ? at : 0; },
                v => settings.UiLines = UiLines[v]),
            Choice("Menu Filter", ["Sharp", "Smooth", "Video Out"],
                () => { int at = Array.IndexOf(Filters, settings.UiFilter); return at >= 0 ? at : 0; },
                v => settings.UiFilter = Filters[v]),
            Choice("Pace", ["Original", "Brisk"], () => settings.BriskPace ? 1 : 0, v => settings.BriskPace = v == 1),
            Choice("Movement", ["Original", "Smoother"], () => (int)settings.Movement, v => settings.Movement = (MovementMode)v),
            Choice("Status Auras", ["Original", "More Often"],
                () => settings.SpellAuras == AuraTurns.EachCharacter ? 1 : 0, v => settings.SpellAuras = v == 1 ? AuraTurns.EachCharacter : AuraTurns.Battle),
        ];
    }

    private static OptionRow Choice(string label, IReadOnlyList<string> values, Func<int> get, Action<int> set) =>
        new(label, OptionKind.Choice, get, set, values);

    /// <summary>Where the stored value sits among the choices, so a setting that was never on one of them still shows something rather than nothing.</summary>
    private static int NearestIndex(float[] values, float value)
    {
        int best = 0;
        // Only a strictly nearer value replaces the best, so a tie keeps the earlier one: 1.25
        // against the sensitivities gives 1x, not 1.5x.
        for (int i = 1; i < values.Length; i++)
            if (Math.Abs(values[i] - value) < Math.Abs(values[best] - value))
                best = i;
        return best;
    }
}
