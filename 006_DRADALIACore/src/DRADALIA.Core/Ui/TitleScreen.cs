using System.Numerics;
using DRADALIA.Core.Audio;
using DRADALIA.Core.Cameras;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

public enum TitlePhase
{
    Cards,
    Title,
    Leaving,
}

/// <summary>
/// The title screen. Intro cards first, then the scenery: the logo and a blinking
/// "press start" over the TITLE flycams, playing one at a time with fades between.
/// A press once the logo has faded in opens the system menu; a save chosen for loading,
/// or any other way the menu ends, leaves the screen with a fade.
/// </summary>
public sealed class TitleScreen
{
    public const int LogoFade = 20;
    public const int FirstFadeIn = 15;
    public const int SceneryFade = 100;
    public const int LeaveTicks = 20;
    public const int BlinkTop = 101;
    public const int BlinkBack = 70;

    public static readonly RecordId LogoShadow = Image(0x104);
    public static readonly RecordId Logo = Image(0x103);
    public static readonly RecordId PressStart = Image(0x102);
    public static readonly (int X, int Y) LogoShadowAt = (40, 20);
    public static readonly (int X, int Y) LogoAt = (54, 20);
    public static readonly (int X, int Y) PressStartAt = (123, 205);
    public static readonly RecordId Overworld = RecordId.Decimal("mapset", 0);

    private readonly GameState _game;
    private readonly Func<SystemMenu> _menu;
    private readonly Action<OneShot> _sound;
    private readonly TitleRecord? _record;

    private int _sceneryFadeIn = FirstFadeIn;
    private int _blink;
    private bool _sceneryEnding;
    private bool _startPending;

    private int _left;
    private PauseExit? _leaving;

    public TitlePhase Phase { get; private set; }

    /// <summary>The intro cards' counter; null once the cards are done.</summary>
    public IntroCards? Cards { get; private set; }

    /// <summary>The last flycam played (the current one, once the scenery is showing).</summary>
    public int Place { get; private set; }

    /// <summary>The current TITLE flycam while one is showing; null during the intro cards.</summary>
    public TitleFlycam? Flycam => Phase == TitlePhase.Cards || _record?.Flycams is not { Count: > 0 }
        ? null : _record.Flycams[Place];

    /// <summary>Ticks the current flycam has shown.</summary>
    public int Time { get; private set; }

    /// <summary>True on the frame a flycam started.</summary>
    public bool FlycamStarted { get; private set; }

    /// <summary>The cards skipped, reported on the frame the intro cards end; zero otherwise.</summary>
    public int CardsSkipped { get; private set; }

    /// <summary>The current flycam's fade.</summary>
    public float SceneryBrightness { get; private set; }

    /// <summary>The logo's alpha: fading in while no menu is open, out while one is.</summary>
    public int LogoAlpha { get; private set; }

    /// <summary>Whether "press start" shows this frame; it blinks.</summary>
    public bool PressStartShown { get; private set; }

    /// <summary>The open system menu, if any.</summary>
    public SystemMenu? Menu { get; private set; }

    /// <summary>Where the screen leaves to, once it has left.</summary>
    public PauseExit? Exit { get; private set; }

    public float Brightness { get; private set; } = 1;

    /// <summary>
    /// The title's own camera: <see cref="Look"/> places it.
    /// </summary>
    public FollowCamera Camera { get; } = new(Vector3.Zero, Vector2.UnitX);

    /// <summary>
    /// A fresh visit to the title: the intro cards run first when <paramref name="cards"/>,
    /// on flycam <paramref name="place"/> after them (or at once without cards).
    /// </summary>
    public TitleScreen(GameState game, Func<SystemMenu> menu, Action<OneShot> sound, bool cards, bool skippable, int place)
    {
        _game = game;
        _menu = menu;
        _sound = sound;

        _record = game.Plugins.TrySingleton<TitleRecord>();
        // Out-of-range places are clamped. With 3 flycams, a place of 7 becomes 2 and -1 becomes
        // 0.
        Place = _record?.Flycams is { Count: > 0 } f ? Math.Clamp(place, 0, f.Count - 1) : 0;

        Cards = cards ? new IntroCards(skippable) : null;
        Phase = cards ? TitlePhase.Cards : TitlePhase.Title;
        // Without cards, the first Step starts the flycam at once instead of stepping the scenery.
        _startPending = !cards;
    }

    /// <summary>
    /// Point the flycam tripod at a look-at and re-measure the yaw it re-aims around.
    /// </summary>
    public void Look(Vector3 position, Vector3 aim)
    {
        Camera.PlaceAt(position);
        Camera.Aim = Camera.AimGoal = aim;

        var toward = new Vector2(aim.X - position.X, aim.Z - position.Z);
        // A look-at straight above or below the position gives a zero horizontal vector.
        // Normalizing that would produce NaN, so the previous LookXZ is kept.
        if (toward.LengthSquared() > 1e-6f) { Camera.LookXZ = Vector2.Normalize(toward); }
    }

    public void Step(Func<MenuAction, bool> held)
    {
        // These two values hold for one frame only, so they are cleared before anything else runs.
        FlycamStarted = false;
        CardsSkipped = 0;

        if (Phase == TitlePhase.Cards)
        {
            Cards!.Step();
            if (!Cards.Ended) { return; }

            CardsSkipped = Cards.Skipped;
            Cards = null;
            Phase = TitlePhase.Title;
            _startPending = true;
        }

        // The scenery keeps stepping while the screen is leaving, so the flycams go on playing
        // under the fade.
        if (_startPending) { _startPending = false; StartFlycam(advance: false); } else { StepScenery(); }

        if (Phase == TitlePhase.Leaving)
        {
            // With 20 leave ticks, brightness is 0.5 after 10 ticks and 0 after 20. Exit is handed
            // over once, and then _leaving is cleared.
            _left = Math.Min(LeaveTicks, _left + 1);
            Brightness = 1 - _left / (float)LeaveTicks;
            if (_left == LeaveTicks) { Exit = _leaving; _leaving = null; }

            return;
        }

        if (Menu is null)
        {
            LogoAlpha = WidgetFade.In(LogoAlpha, LogoFade);

            // The press-start toggle flips each time the blink counter reaches its top,
            // then counts again from BlinkBack.
            if (++_blink >= BlinkTop) { _blink = BlinkBack; PressStartShown = !PressStartShown; }
        }
        else
        {
            LogoAlpha = WidgetFade.Out(LogoAlpha, LogoFade);

            // The music volume follows the left/right directions while it shows.
            if (Menu is { Fading: false } menu && LogoAlpha == 0 && menu.OnVolume)
            {
                // Left and right on the volume row are read from held keys here. Press ignores
                // them there.
                var sideways = (held(MenuAction.Right) ? 1 : 0) - (held(MenuAction.Left) ? 1 : 0);
                if (sideways != 0) { menu.Sideways(sideways); }
            }

            Menu.Step();

            // Quit takes effect at once, with no leave fade. Every other ending goes through
            // Leave.
            if (Menu.Ended is { Code: PauseExitCode.Quit } quit) { Phase = TitlePhase.Leaving; Exit = quit; return; }

            // A save file chosen for loading leaves with it; anything else leaves with
            // its own code.
            if (Menu.Saves is { Request: SaveRequest.Load, Target: { } slot }) { Leave(PauseExit.LoadFrom(slot)); }
            else if (Menu.Ended is { } ended) { Leave(ended); }
        }
    }

    /// <summary>The current flycam's fade in and out, moving on to the next flycam once it has faded out.</summary>
    private void StepScenery()
    {
        var flycam = Flycam;
        if (flycam is null) { return; }

        Time++;

        if (!_sceneryEnding)
        {
            // The first flycam fades in over 15 ticks and later ones over 100, because StartFlycam
            // raises _sceneryFadeIn when it advances.
            SceneryBrightness = Math.Min(1, SceneryBrightness + 1f / _sceneryFadeIn);
            // The fade-out starts once the flycam is fully bright and Time has reached Length -
            // 101. For a length of 500, that is at tick 399.
            if (Time >= flycam.Length - SceneryFade - 1 && SceneryBrightness >= 1) { _sceneryEnding = true; }
        }
        else
        {
            // Fading out at 0.01 per tick takes 100 ticks, so it finishes close to the end of the
            // flycam's length.
            SceneryBrightness = Math.Max(0, SceneryBrightness - 0.01f);
            if (SceneryBrightness <= 0) { StartFlycam(advance: true); }
        }
    }

    /// <summary>First flycam, or the next after this one, fading in.</summary>
    private void StartFlycam(bool advance)
    {
        // With no flycams, nothing starts. Flycam stays null, so StepScenery does nothing.
        if (_record?.Flycams is not { Count: > 0 } flycams) { return; }

        // After the last flycam, the place wraps back to the first.
        if (advance) { Place = (Place + 1) % flycams.Count; _sceneryFadeIn = SceneryFade; }

        Time = 1;
        SceneryBrightness = 0;
        _sceneryEnding = false;
        FlycamStarted = true;
    }

    /// <summary>Whether the title took the press.</summary>
    public bool Press(MenuAction action, bool keyboard = false)
    {
        if (Phase == TitlePhase.Cards) { return Cards!.Press(action); }
        if (Phase == TitlePhase.Leaving) { return true; }

        if (Menu is null)
        {
            var showing = LogoAlpha < 255;
            var reacts = action is MenuAction.Up or MenuAction.Down or MenuAction.Accept or MenuAction.Back or MenuAction.Start;
            // While the logo is still fading in, or for a key the title ignores, any non-default
            // press is reported as taken but does nothing.
            if (showing || !reacts) { return action != default; }

            Sound(action, keyboard);
            // Up and Down only make the cursor sound here. Every other reacting key opens the
            // menu.
            if (action is MenuAction.Up or MenuAction.Down) { return true; }

            Menu = _menu();
            Menu.FadeIn();
            return true;
        }

        // Nothing is accepted while the menu fades in or once it has ended.
        if (Menu.Fading || LogoAlpha > 0 || Menu.Ended is not null) { return true; }

        Sound(action, keyboard);

        switch (action)
        {
            case MenuAction.Accept: Menu.Accept(); break;
            case MenuAction.Back: Menu.Back(); break;
            case MenuAction.Start: Menu.Start(); break;
            case MenuAction.Left or MenuAction.Right:
                // On the volume row, sideways presses are skipped because Step applies held
                // directions there.
                if (!Menu.OnVolume) { Menu.Sideways(MenuActions.Horizontal(action)); }
                break;
            case MenuAction.Up or MenuAction.Down: Menu.MoveCursor(MenuActions.Vertical(action)); break;
            // Appraise reports whatever Menu.Clear returns, instead of always reporting the press
            // as taken.
            case MenuAction.Appraise: return Menu.Clear();
            default: return false;
        }

        return true;
    }

    /// <summary>A held direction repeating in the open menu: up and down move the cursor, left and right step sideways off the volume row.</summary>
    public void Repeat(MenuAction direction)
    {
        if (!Repeats || !MenuActions.IsDirection(direction)) { return; }

        var step = direction is MenuAction.Up or MenuAction.Left ? -1 : 1;
        if (direction is MenuAction.Up or MenuAction.Down) { Sound(direction, keyboard: false); Menu!.MoveCursor(step); return; }

        if (!Menu!.OnVolume) { Menu.Sideways(step); }
    }

    /// <summary>The press's sound: keyboard presses stay silent while a name is being spelled.</summary>
    private void Sound(MenuAction action, bool keyboard)
    {
        if (keyboard && NameEntryOpen) { return; }

        var sounds = _game.Sounds.Menu;
        var onSaves = Menu?.Page == SystemPage.Saves;

        switch (action)
        {
            case MenuAction.Up or MenuAction.Down:
                _sound(new OneShot(sounds.Cursor, 30)); break;
            case MenuAction.Accept or MenuAction.Start:
                // Accept and Start make no sound here while the saves page is showing.
                if (onSaves) { return; }

                _sound(new OneShot(sounds.Accept, 60)); break;
            case MenuAction.Back:
                _sound(new OneShot(sounds.Back, 60)); break;
            case MenuAction.Left or MenuAction.Right:
                // The sideways sound plays only when a menu is open and its cursor is off the
                // volume row.
                if (Menu is not { OnVolume: false }) { return; }

                _sound(new OneShot(sounds.PageCursor, 30)); break;
        }
    }

    private void Leave(PauseExit exit)
    {
        _leaving = exit;
        Phase = TitlePhase.Leaving;
    }

    public PauseExit? TakeExit()
    {
        // The exit is returned once; later calls get null until the screen leaves again.
        var exit = Exit;
        Exit = null;
        return exit;
    }

    /// <summary>Whether the open system menu's name entry is taking a name.</summary>
    public bool NameEntryOpen => Phase == TitlePhase.Title && Menu is { Rename: not null, Ended: null };

    /// <summary>Whether held directions repeat: the menu is open and settled, and the logo gone.</summary>
    public bool Repeats => Phase == TitlePhase.Title && Menu is { Fading: false } && LogoAlpha == 0;

    private static RecordId Image(int borg8) => RecordId.Hex("image", borg8);
}
