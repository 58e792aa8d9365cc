using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Core.Ui;

/// <summary>The main pause menu (pausemenu*.mw).
public sealed class PauseMenu
{
	/// <summary>
	/// 1/32 of a tab each tick, so a slide of one tab takes 32 ticks and lands on the whole number
	/// exactly.
	/// </summary>
	public const float SlidePerTick = 0.03125f;
	/// <summary>
	/// Used both as the per-tick fade step and as the ticks of menu sounds. At 60, the post battle
	/// swap darkens 255, 195, 135, 75, 15 (then pinned to 60) and lightens 120, 180, 240, 255: four
	/// ticks each way.
	/// </summary>
	public const int WindowFadeStep = 60;

	private readonly GameState _game;
	private readonly Settings _settings;
	private readonly string _savesFolder;
	private readonly Func<(ChunkRef, bool)> _where;
	private readonly IPauseMenuHost _host;
	private readonly StickRepeat _stick;

	public PauseMenu(GameState game, Settings settings, string savesFolder,
		Func<(ChunkRef, bool)> where, IPauseMenuHost host, StickRepeat stick)
	{
		_game = game;
		_settings = settings;
		_savesFolder = savesFolder;
		_where = where;
		_host = host;
		_stick = stick;
	}

	public bool IsOpen { get; private set; }

	/// <summary>The tab that is showing or sliding to.
	public PauseTab Tab { get; private set; }

	/// <summary>Where the tabs have got to: whole numbers once a slide has
	/// finished, between them while it is still sliding.
	public float Position { get; private set; }

	/// <summary>True while the tabs are still sliding.
	public bool Sliding => MathF.Abs(Position - (int)Tab) > 0.00001f;

	/// <summary>True when a place of trade or training locked them.
	public bool TabsLocked { get; private set; }

	/// <summary>The furthest tab that can be reached: fewer of them in battle.
	public PauseTab LastTab => _combat?.PartyTab == true ? PauseTab.Party
		: _combat != null ? PauseTab.System : PauseTab.World;

	/// <summary>The tab the last time the menu was closed elsewhere left it.
	public PauseTab Remembered { get; private set; } = PauseTab.System;

	/// <summary>The scroll's state.
	public PauseScroll Scroll { get; private set; } = new(0, true, false);

	/// <summary>The window on the Party tab.
	public IPartyWindow Window { get; private set; }

	/// <summary>The member picked, kept while the menu is closed.
	public int Member => IsOpen ? Window.Menu.Member : _member;

	/// <summary>The Party tab window's brightness, 0 to 1.
	public float WindowAlpha => _windowAlpha / 255f;

	private readonly FrameGate _frame = new(1);

	/// <summary>The main window, not a trade or post battle one over it.
	public bool OwnTab => Window == Window.Menu;

	/// <summary>True when a window is taking your input.
	public bool Taking => Scroll.Phase == PauseScrollPhase.Open;

	/// <summary>True while the window on the Party tab is changing.
	public bool Swapping => _swap != 0;

	/// <summary>True when a held direction may repeat.
	public bool Repeats => IsOpen && Taking && !Sliding;

	/// <summary>The save_name_box.mwscript is open.
	public bool NameEntryOpen => IsOpen && Tab == PauseTab.System && !Sliding
		&& System.Rename != null;

	public SystemMenu System { get; private set; }
	public WorldMenu World { get; private set; }
	public PartyMenu Party { get; private set; }

	/// <summary>True while the game on screen is not what the list last saved,
	/// to warn where leaving one unwritten throws it away.
	public bool Unsaved =>
		_saved == null || _saved != Fingerprint();

	/// <summary>
	/// Compared as whole serialized strings, so any field outside the ones zeroed here marks the
	/// game unsaved.
	/// </summary>
	private string Fingerprint()
	{
		SaveGame save = _game.Save();

		// these move on their own and do not count as changes
		return SaveFile.Serialize(save with
		{
			PlayTime = 0,
			Random = save.Random with { Cosmetic = 0, Twinkle = null },
		});
	}

	public void Open(PauseTab? tab = null)
	{
		// Cleared before Open, which reads it for LastTab and for the System tab's flee option.
		_combat = null;
		Open(tab ?? Remembered, tabsLocked: false);
	}

	/// <summary>Battle is a place where the party cannot trade or train, so
	/// they do not, and the member is the one it has to act for rather than
	/// one it picks again.
	public void OpenCombat(bool partyTab, bool canFlee, CombatPause rules = null)
	{
		// Set before Open so the System tab is built knowing whether fleeing is allowed.
		_combat = (partyTab, canFlee);
		Open(partyTab ? PauseTab.Party : PauseTab.System,
			tabsLocked: false, rules: rules);
	}

	/// <summary>Opens on the System tab's theatre, keeping what counts as saved.
	public void OpenTheatre()
	{
		// Open resets what counts as saved to null, so it is put back afterwards.
		string saved = _saved;

		Open(PauseTab.System);
		_saved = saved;
		this.System.ShowTheatre(fade: false);
	}

	public void OpenLoot(Items.ItemPile loot, int gold)
	{
		_combat = null;
		// The trade window replaces the party window only after Open has built it, and takes the
		// member Open settled on.
		Open(PauseTab.Party, tabsLocked: true, brightens: false);
		Window = BarterMenu.ForLoot(_game.Plugins, _game.Party, loot, gold,
			_game.Flags, _game.Random.World, Member);
		// Queued after Open, since Open clears the queue. It plays once the scroll has opened.
		if (gold > 0) _onBuilt.Add(CoinsSound);
	}

	public void OpenShop(Items.Shop shop)
	{
		_combat = null;
		Open(PauseTab.Party, tabsLocked: true, brightens: false);
		Window = BarterMenu.ForShop(_game.Plugins, shop, _game.Random.World, Member);
	}

	public void OpenTraining(Characters.Trainer trainer)
	{
		_combat = null;
		Open(PauseTab.Party, tabsLocked: true);
		Window = TrainingMenu.For(_game.Plugins, _game.Party, trainer,
			_game.Flags, _game.Random.World, Member);
	}

	public void OpenPostBattle(Combat.BattleSpoils spoils)
	{
		_combat = null;
		Open(PauseTab.Party, tabsLocked: true, brightens: false);
		_spoils = spoils;
		_swap = 0;
		_windowAlpha = 255;
		Window = PostBattleMenu.For(_game.Plugins, _game.Party,
			spoils, _game.Random.World, Member);

		// Held, like the coins, until the scroll shows the menu.
		if (spoils.Levelled.Count > 0)
			_onBuilt.Add(new Audio.OneShot(_game.Sounds.Menu.LevelUp, 300, WindowFadeStep));
	}

	/// <param name="tabsLocked">True where a place of trade or training locked
	/// the tabs, false where the menu was opened at the start or from play.
	private void Open(PauseTab tab, bool tabsLocked, bool brightens = true,
	                  CombatPause rules = null)
	{
		// Everything a previous open left behind is dropped here, including queued sounds and a
		// pending exit.
		Scroll = new PauseScroll((int)tab, brightens, tabsLocked);
		_exit = PauseExit.Close;
		_ended = null;
		_frame.Reset();
		_spoils = null;
		_swap = 0;
		_windowAlpha = 255;
		_onBuilt.Clear();
		_saved = null;

		// The combatant whose menu this is stays in effect, its turn intact.
		Characters.Character acting = rules?.Member;
		// -1 when there are no battle rules or the acting character is not in the party's slots;
		// the remembered member then stays.
		int slot = acting == null ? -1 : _game.Party.Slots.ToList().IndexOf(acting);

		if (slot >= 0) _member = slot;

		Party = PartyMenu.From(_game.Plugins, _game.Party, _member, _game.Random.World);
		// Takes back whatever member the party menu settled on.
		_member = Party.Member;
		Party.Combat = rules;
		Window = Party;

		System = new SystemMenu(_game.Plugins, _settings, _game.Party, _savesFolder,
			listSaves: null, isSet: _game.Flags.Get,
			combat: _combat?.CanFlee, screen: () => _host.Screen,
			title: false, unsaved: () => Unsaved);

		// Where it is, and whether it is safe, asked afresh on every open.
		var (chunk, unsafeForCamp) = _where();
		World = new WorldMenu(_game.Plugins, _game,
			_mainFont ??= new(_game.Plugins.Get<FontRecord>(RecordId.Decimal("font", 0))),
			chunk, unsafeForCamp);
		// Tabs start settled on the chosen tab, with no slide.
		Tab = tab;
		Position = (int)tab;
		TabsLocked = tabsLocked;
		_stick.Clear();
		// Set last, so nothing above sees the menu as open.
		IsOpen = true;
	}

	/// <summary>The font each world page is printed in, read once.
	private TextLayout _mainFont;

	/// <summary>Set while the menu stands open over a battle.</summary>
	private (bool PartyTab, bool CanFlee)? _combat;

	private PauseExit _ended;

	/// <summary>How the menu is to be left once it has closed.</summary>
	private PauseExit _exit = PauseExit.Close;

	/// <summary>The post battle window's spoils, for the loot window that
	/// follows it.
	private Combat.BattleSpoils _spoils;

	/// <summary>0, 1 darkening the window, 2 lightening the window built from
	/// <see cref="_spoils"/>.
	private int _swap;

	/// <summary>The member picked when the menu last closed.
	private int _member;

	/// <summary>The window's overall brightness, 0 to 255.
	private int _windowAlpha = 255;

	/// <summary>Sounds held until <see cref="Scroll"/> has opened.
	private readonly List<Audio.OneShot> _onBuilt = new();

	/// <summary>The game on screen, when it was last written or read.
	private string _saved;

	/// <summary>
	/// A new sound is built on every read.
	/// </summary>
	private Audio.OneShot CoinsSound => new(_game.Sounds.GoldGained, 300, WindowFadeStep);

	private void Sound(Func<MenuSounds, RecordId> pick, int ticks) =>
		_host.Cue(new MenuSoundCue(new Audio.OneShot(pick(_game.Sounds.Menu), ticks, 0)));

	/// <summary>The noise the menu opens and closes with, by the tab it is on.
	private void SlideSound(bool opening) => Sound(
		(opening ? Tab != PauseTab.World : Tab == PauseTab.World)
			? (MenuSounds m) => m.TabBack : (MenuSounds m) => m.TabForward,
		WindowFadeStep);

	/// <param name="scrollFrame">The ticks gone in the scroll: one a frame.</param>
	/// <param name="scrollLength">The length it measures them by.</param>
	public PauseExit Step(int scrollFrame, int scrollLength)
	{
		// Nothing steps while closed. StepFrame runs only on the ticks the frame gate lets
		// through.
		if (IsOpen && _frame.Tick()) StepFrame(scrollFrame, scrollLength);

		// The exit is handed out once and then cleared, so later calls return null until the menu
		// closes again.
		PauseExit exit = _ended;
		_ended = null;
		return exit;
	}

	private void StepFrame(int scrollFrame, int scrollLength)
	{
		StepScroll(scrollFrame, scrollLength);
		// The scroll step may have closed the menu through CloseNow.
		if (!IsOpen) return; // it closed

		if (_swap != 0) StepSwap();

		// The tabs slide before the windows on them are allowed to move.
		if (Sliding)
		{
			float target = (int)Tab;
			Position = Position < target
				? Math.Min(Position + SlidePerTick, target)
				: Math.Max(Position - SlidePerTick, target);
		}

		// On a volume, the System tab steps it while left or right is held.
		if (Tab == PauseTab.System && !Sliding && Taking && System.OnVolume)
		{
			// Holding both directions cancels to no step.
			int d = (_stick.Held(MenuAction.Right) ? 1 : 0)
				- (_stick.Held(MenuAction.Left) ? 1 : 0);

			if (d != 0) System.Sideways(d);
		}

		// A save or a load asked for is carried out.
		if (System.Saves is { Request: not SaveRequest.None } save)
			CarryOut(save);

		// Only the tab on show gets its window stepped.
		if (Tab == PauseTab.Party) Window.Step();
		else if (Tab == PauseTab.System) System.Step();

		// The World tab steps on every tab; held keys count only on its own.
		bool onWorld = Tab == PauseTab.World;
		World.Step(onWorld, Sliding,
			onWorld && _stick.Held(MenuAction.Up), onWorld && _stick.Held(MenuAction.Down));
	}

	/// <summary>One pace of the scroll, and what it does about the menu.</summary>
	/// <param name="frame">How far through <paramref name="length"/> it stands.</param>
	private void StepScroll(int frame, int length)
	{
		// Read before stepping, so the moment the scroll turns to showing the menu is caught just
		// once.
		bool darkening = Scroll.Phase == PauseScrollPhase.Darkening;
		ScrollCue cue = Scroll.Step(frame, length);

		if (Scroll.StepsScroll) _host.Cue(new ScrollPlayCue(cue));

		// Once it has opened, the sounds held for its opening play.
		if (darkening && Scroll.ShowsMenu)
		{
			SlideSound(opening: true);

			foreach (var sound in _onBuilt) _host.Cue(new MenuSoundCue(sound));
			_onBuilt.Clear();
		}

		if (Scroll.Phase == PauseScrollPhase.Closed) CloseNow();
	}

	/// <summary>One tick of the one window cross fading for another.</summary>
	private void StepSwap()
	{
		// The loot window is built at the darkest point, so the change is never seen at full
		// brightness.
		if (_swap == 1)
		{
			_windowAlpha -= WindowFadeStep;

			if (_windowAlpha <= WindowFadeStep)
			{
				Window = BarterMenu.ForLoot(_game.Plugins, _game.Party,
					_spoils.Loot, _spoils.Gold, _game.Flags, _game.Random.World, Member);

				// The coins sound plays now, not queued, because the scroll is already open.
				if (_spoils.Gold > 0) _host.Cue(new MenuSoundCue(CoinsSound));

				_windowAlpha = WindowFadeStep;
				_swap = 2;
			}
		}
		else if (_swap == 2)
		{
			_windowAlpha = Math.Min(255, _windowAlpha + WindowFadeStep);
			if (_windowAlpha == 255) _swap = 0;
		}
	}

	private void CarryOut(SaveMenu saves)
	{
		string path = saves.Target;

		if (saves.Request == SaveRequest.Load)
		{
			// A load leaves at once with the path in the exit; nothing is written.
			_exit = PauseExit.LoadFrom(path);
			CloseNow();

			return;
		}

		// Null means the save went through; otherwise it is the message to show.
		string error = _host.Save(path);

		if (error != null) { saves.Failed(error); return; }

		// Saved, so there is nothing left to write.
		saves.Saved();
		System.Settle();
		// Taken after Settle, so the state just written is what later comparisons use.
		_saved = Fingerprint();
	}

	private void Close(PauseExit exit)
	{
		// Already closing or closed: a second request is ignored and the first exit stands.
		if (Scroll.Phase is PauseScrollPhase.Rolling or PauseScrollPhase.Closed) return;

		_exit = exit;

		if (Scroll.Phase != PauseScrollPhase.Open)
		{
			// Not fully open yet: it closes at once.
			CloseNow();
			return;
		}

		SlideSound(opening: false);

		_host.Cue(new ScrollPlayCue(Scroll.Close((int)Tab)));
		Window.ReleaseDetails();
		_stick.Clear();
	}

	/// <summary>Closes at once and drops the exit it would have given.
	public void Discard()
	{
		CloseNow();
		_ended = null;
	}

	/// <summary>Puts the window away this tick rather than one tick after.</summary>
	public void CloseNow()
	{
		// Safe to call again; only the first call after an open has an effect.
		if (!IsOpen) return;

		// No sound when the scroll is already rolling shut, closed or brightening, since that
		// sound has been played or is not wanted.
		if (Scroll.Phase is not (PauseScrollPhase.Closed or PauseScrollPhase.Rolling
			or PauseScrollPhase.Brightening))
			SlideSound(opening: false);

		IsOpen = false;
		// Trade, training, loot and battle opens do not change the tab a plain open returns to.
		if (!TabsLocked && _combat == null) Remembered = Tab;
		// Kept, so the next open starts on the same member.
		_member = Window.Menu.Member;
		_spoils = null;
		_swap = 0;
		_windowAlpha = 255;
		_ended = _exit;
	}

	/// <summary>An action you just made. Returns false for one the window has
	/// no use for, so the game can spend it the way it always did.
	public bool Press(MenuAction action, bool keyboard = false)
	{
		// False lets the game use the input for itself.
		if (!IsOpen || action == MenuAction.None) return false;

		// Nothing further while the scroll is moving or a window is swapping.
		if (!Taking || _swap != 0) return true;

		// Read before HandleInput, which may start a slide that should not silence this press.
		bool atWill = !Sliding && System.Saves is not { Sliding: true };
		bool used = HandleInput(action);
		if (used && atWill) PressSound(action, keyboard);

		return used;
	}

	private bool HandleInput(MenuAction action)
	{
		if (action is MenuAction.Back or MenuAction.Start)
		{
			// Swallowed mid slide so Back cannot close the menu between tabs.
			if (Sliding) return true;

			bool used = Tab switch
			{
				PauseTab.System => action == MenuAction.Start ? System.Start() : System.Back(),
				PauseTab.World => World.Back(),
				_ => Window.Back(),
			};

			// Back that the post battle window did not use moves on to its loot window instead of
			// closing.
			if (!used && Tab == PauseTab.Party && Window is PostBattleMenu)
			{
				SlideSound(opening: false);
				_swap = 1; // darkens, builds, lightens
				Window.ReleaseDetails();
			}
			else if (!used) Close(PauseExit.Close);

			return true;
		}

		if (action is MenuAction.TabNext or MenuAction.TabPrevious)
		{
			// True even when the change is refused, so the game never sees tab keys.
			ChangeTab(action == MenuAction.TabPrevious ? -1 : 1);
			return true;
		}

		// Nothing picks while the tab lives between two, and nothing from
		// another tab reaches the window it is leaving.
		if (Sliding) return true;

		return Tab switch
		{
			PauseTab.System => HandleSystem(action),
			PauseTab.World => HandleWorld(action),
			_ => HandleParty(action),
		};
	}

	private bool HandleParty(MenuAction action)
	{
		bool used = Window.Press(action);
		// A window that closed itself takes the menu with it.
		if (Window.Closed) Close(PauseExit.Close);

		return used;
	}

	private bool HandleSystem(MenuAction action)
	{
		switch (action)
		{
			case MenuAction.Accept:
				// Nothing chosen: the press is still taken.
				if (System.Accept() is not { } exit) return true;

				// These leave at once, without the closing slide.
				if (exit.Code is PauseExitCode.NewGame or PauseExitCode.PlayerPreview)
				{
					_exit = exit;
					CloseNow();
				}
				else Close(exit);
				return true;

			case MenuAction.Up or MenuAction.Down:
				System.MoveCursor(MenuActions.Vertical(action));
				return true;

			case MenuAction.Left or MenuAction.Right:
				// On a volume, the held key steps it instead.
				if (!System.OnVolume) System.Sideways(MenuActions.Horizontal(action));
				return true;

			case MenuAction.Appraise: // delete
				return System.Clear();

			default: return false;
		}
	}

	private bool HandleWorld(MenuAction action)
	{
		switch (action)
		{
			case MenuAction.Accept:
				if (World.Accept() is { } exit) Close(exit);
				return true;

			case MenuAction.Up or MenuAction.Down:
				Vertical(World, MenuActions.Vertical(action));
				return true;

			default: return false;
		}
	}

	/// <summary>Up and down page an open journal, or else move the World
	/// tab's cursor.</summary>
	private static void Vertical(WorldMenu world, int by)
	{
		if (world.Journal is { } journal)
		{
			if (by < 0) journal.Up(); else journal.Down();
		}
		else world.MoveCursor(by);
	}

	/// <summary>True when swapping the tab would not leave a window that is
	/// still taking input.</summary>
	private bool CanLeave => Tab switch
	{
		PauseTab.System => System.OnList,
		PauseTab.World => World.Message == null && World.Journal == null,
		_ => !Window.HasPopup,
	};

	private void ChangeTab(int by)
	{
		// The enum value is shifted by one either way; the result may fall outside the tabs, and
		// the check below rejects it.
		PauseTab to = Tab + by;

		// Clamped at both ends.
		if (TabsLocked || Sliding || !Taking
			|| to < 0 || to > LastTab || !CanLeave) return;

		Tab = to;
		// A tab change has its own 120 tick sound, played whether or not the press sound follows.
		Sound(by < 0 ? (MenuSounds m) => m.TabBack : (MenuSounds m) => m.TabForward, ticks: 120);
		Window.ReleaseDetails();
	}

	private void PressSound(MenuAction action, bool keyboard)
	{
		// The Party tab's own window, not a trade window over it.
		bool party = Tab == PauseTab.Party && OwnTab;

		// Typing a save's name on the keyboard makes no noise here.
		if (Tab == PauseTab.System && System.Rename != null && keyboard) return;

		switch (action)
		{
			case MenuAction.Accept:
				Sound(m => m.Accept, WindowFadeStep);
				break;

			case MenuAction.Back or MenuAction.Start:
				Sound(m => m.Back, WindowFadeStep);
				break;

			case MenuAction.Details:
				Sound(m => m.TabBack, WindowFadeStep);
				break;

			case MenuAction.DetailsRelease:
				Sound(m => m.TabForward, WindowFadeStep);
				break;

			// Only with a second member, and where the window changes members.
			case MenuAction.MemberLeft or MenuAction.MemberRight:
				// No sound where changing members cannot happen, or there is only one member.
				if (Tab != PauseTab.Party || !Window.ChangesMember
					|| _game.Party.Members.Count() <= 1) return;
				Sound(m => m.Member, WindowFadeStep);
				break;

			case MenuAction.Up or MenuAction.Down:
				CursorSound();
				break;

			case MenuAction.Left or MenuAction.Right:
				// The Party tab's own window, or the System tab off a volume.
				if (!party && (Tab != PauseTab.System || System.OnVolume))
					return;
				Sound(m => m.PageCursor, ticks: 30);
				break;
		}
	}

	/// <summary>A key that moved the cursor, counted as one move.</summary>
	private void CursorSound()
	{
		// An open journal pages without a sound.
		if (Tab == PauseTab.World && World.Journal != null) return;

		Sound(m => m.Cursor, ticks: 30);

		// The Party tab's own window adds a second, unless a popup is open.
		if (Tab == PauseTab.Party && OwnTab && !Window.HasPopup)
			Sound(m => m.Cursor, ticks: 30);

		// The World tab adds the page's sound.
		if (Tab == PauseTab.World)
			Sound(m => m.PageCursor, ticks: 30);
	}

	/// <summary>Another step of a held direction, taken in the window only.</summary>
	public void Repeat(MenuAction direction)
	{
		// Only when open, taking input and not sliding; anything but a direction is ignored.
		if (!Repeats || !MenuActions.IsDirection(direction)) return;
		// Up and Left step back, Down and Right forward.
		int by = direction is MenuAction.Up or MenuAction.Left ? -1 : 1;
		bool down = direction is MenuAction.Up or MenuAction.Down;

		if (down) CursorSound();

		if (Tab == PauseTab.System)
		{
			// Up and down move the cursor; sideways steps only off a volume,
			// since a held volume is stepped every frame.
			if (down) System.MoveCursor(by);
			else if (!System.OnVolume) System.Sideways(by);
		}
		else
		{
			// Held sideways repeats only on the System tab.
			if (!down) return;
			if (Tab == PauseTab.World) Vertical(World, by);
			else Window.MoveCursor(by);
		}
	}

	/// <summary>A character typed into the name the save will be given.
	public bool TypeName(char c) => NameEntryOpen && System.TypeName(c);

	public bool RubOutName() => NameEntryOpen && System.RubOutName();

	/// <summary>Whether a name that will do was left in the field.
	public bool ConfirmName() => NameEntryOpen && System.ConfirmName();

	public bool CancelName() => NameEntryOpen && System.CancelName();
}
