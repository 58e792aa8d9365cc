/*
 * Plays a whole GameSession over the small plugin game the way a player would, by ticking Step and
 * pressing menu actions through battles, the pause menu, cut scenes, cinematics, the title,
 * camping and help. Each test sets up with calls such as BeginTrek or CueBattle, then steps until
 * a condition on the session holds. It checks the SessionStep values returned along the way, or
 * what the TrekHost recorded. One TrekHost serves as both hosts, so its Transitions list shows
 * what the session handed out.
 */
using DRADALIA.Core;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;

namespace DRADALIA.Tests.Core;

public sealed class SessionTests : IDisposable
{
    private readonly SmallGame _small = new();
    private readonly TrekHost _host = new();
    private readonly GameSession _session;

    public SessionTests()
    {
        // The same TrekHost fills both host arguments of the shell, and saves go to a saves folder
        // under the plugin's folder.
        _session = new GameSession(_small.NewGame(), new SessionShell(_host, _host, new Settings(), Path.Combine(_small.Folder, "saves"), new StickRepeat()));
    }

    public void Dispose() => _small.Dispose();

    /// <summary>
    /// SmallGame's goblin: level 0 and worth 50 experience, which the first test reads back as the
    /// battle's spoils.
    /// </summary>
    private static readonly RecordId Goblin = RecordId.Hex("entity", 0x100);

    /// <summary>Steps the session (the pause menu's scroll played through, <paramref name="each"/> done before each tick)
    /// until <paramref name="until"/> holds; the steps taken.</summary>
    private List<SessionStep> Step(Func<bool> until, Action? each = null)
    {
        var steps = new List<SessionStep>();
        // Capped at 5000 ticks, so a condition that never comes true fails at the assert below
        // instead of hanging the test.
        for (var i = 0; i < 5000 && !until(); i++)
        {
            each?.Invoke();
            // No player input on any tick; the pause menu's scroll is passed as (60, 60)
            // throughout.
            steps.Add(_session.Step(() => default, scroll: (60, 60)));
        }
        Assert.True(until());
        return steps;
    }

    /// <summary>
    /// True only while a battle waits on a turn and the combatant whose turn it is is Alaron, the
    /// new game's leader; presses in battle are timed to this.
    /// </summary>
    private bool AlaronsTurn => _session.Battle is { State: CombatState.Turn, Current.Sheet.Name: "Alaron" };

    [Fact]
    public void A_cued_battle_is_won_with_the_sword_and_the_trek_picks_up()
    {
        _session.BeginTrek(_host);
        _session.CueBattle(Goblin);
        Assert.Contains(SessionStep.BattleCued, Step(() => AlaronsTurn));
        var goblin = _session.Battle!.Combatants.Single(c => c.Hostile);
        Assert.Contains(SessionStep.CombatOver, Step(() => _session.Battle is null, () =>
        {
            if (AlaronsTurn) { _session.Press(MenuAction.Accept); _session.Press(MenuAction.Accept); } // the blow, at the goblin
        }));
        Assert.True(goblin.Sheet.IsDead);
        // The goblin record's 50 experience comes through as the spoils of the PostBattle
        // transition.
        Assert.Equal(50, Assert.IsType<Transition.PostBattle>(_host.Transitions.Last()).Spoils.Experience);
        // The step after the battle is back on the trek.
        Assert.Equal(SessionStep.Trek, _session.Step(() => default));
    }

    [Fact]
    public void A_battle_is_fled_through_the_pause_menu()
    {
        _session.BeginTrek(_host);
        _session.CueBattle(Goblin);
        Step(() => AlaronsTurn);
        var battle = _session.Battle!;
        _session.Press(MenuAction.Start); // on the party tab
        Step(() => _session.Pause!.Taking);
        // Leaves the party tab; the Down and Accept below are pressed only once the tabs stop
        // sliding.
        _session.Press(MenuAction.TabPrevious);
        Step(() => !_session.Pause!.Sliding);
        _session.Press(MenuAction.Down); // Options, Flee
        _session.Press(MenuAction.Accept);
        Assert.Contains(SessionStep.MenuClosed, Step(() => _session.Battle is null));
        Assert.Equal(BattleOutcome.Fled, battle.Outcome);
    }

    [Fact]
    public void A_cued_cut_scene_plays_to_its_end_and_the_trek_picks_up()
    {
        _session.BeginTrek(_host);
        _session.CueCutScene(RecordId.Hex("dialogue", 0x501));
        Step(() => _session.CutScene?.Page is not null);
        Assert.Equal("Long ago.", _session.CutScene!.Page!.Line.Text);
        Assert.Contains(SessionStep.CutSceneOver, Step(() => _session.CutScene is null, () => _session.Press(MenuAction.Accept)));
        Assert.Equal(SessionStep.Trek, _session.Step(() => default));
    }

    [Fact]
    public void The_title_begins_a_new_game_with_its_opening()
    {
        // With Opening set, starting a new game fires game.started, whose trigger plays the
        // Opening cinematic.
        _session.Opening = true;
        _session.ShowTitle(cards: false);
        // Start is pressed only once the logo has faded fully in, at alpha 255.
        Step(() => _session.Title!.LogoAlpha == 255);
        _session.Press(MenuAction.Start);
        Step(() => _session.Title!.Menu is { Fading: false });
        _session.Press(MenuAction.Accept); // New Game
        Step(() => _session.Title!.NameEntryOpen);
        _session.Title!.Menu!.ConfirmName();
        Step(() => _session.Trek is not null);
        Assert.Equal("Opening", _session.Cinematic!.Record.Title); // what game.started plays; then the elder's scene
        Step(() => _session.Cinematic is null);
        // The trigger on the cinematic's end cues the elder's scene, whose one line is Long ago.
        Assert.Equal("Long ago.", _session.Trek!.Cued!.Value.Script.Nodes[0].Text);
    }

    [Fact]
    public void A_cinematic_from_the_theatre_goes_back_to_it()
    {
        _session.BeginTrek(_host);
        _session.Game.Flags.Set(RecordId.Decimal("flag", 5), true); // the opening seen
        _session.Pause!.OpenTheatre();
        Step(() => _session.Pause.Taking);
        _session.Press(MenuAction.Accept);
        // Accept on the theatre plays the cinematic, closing the menu and marking it as played
        // from the theatre.
        Assert.Contains(SessionStep.MenuClosed, Step(() => _session.Cinematic is { FromTheatre: true }));
        Step(() => _session.Cinematic is null);
        // Once it ends, the pause menu is open again on the theatre page.
        Assert.Equal((true, SystemPage.Theatre), (_session.Pause.IsOpen, _session.Pause.System.Page));
    }

    [Fact]
    public void A_lost_battle_plays_the_game_over_scene_whose_end_returns_to_the_title()
    {
        _session.BeginTrek(_host);
        var alaron = _session.Game.Party.Members.Single();
        // Alaron is left with 1 hp, so the brigand's blow ends the battle in a loss.
        alaron.TakeDamage(alaron.Hp - 1);
        _session.CueBattle(RecordId.Hex("entity", 0x102)); // a brigand, with a sword
        Step(() => _session.CutScene is not null, () => { if (AlaronsTurn) _session.Press(MenuAction.TabPrevious); }); // he waits
        // The combat record's gameOver names this script.
        Assert.Equal(RecordId.Hex("dialogue", 0x502), _session.CutScene!.Runner.Script.Id);
        Step(() => _session.CutScene is null, () => _session.Press(MenuAction.Accept));
        // The trigger on that script's end calls gameOver, which drops the trek and shows the
        // title.
        Assert.Null(_session.Trek);
        Assert.NotNull(_session.Title);
    }

    private void Open(PauseTab tab)
    {
        // Steps until the menu is taking presses, so the presses that follow act on the opened
        // tab.
        _session.Pause!.Open(tab);
        Step(() => _session.Pause.Taking);
    }

    [Fact]
    public void Camping_heals_the_party_and_is_refused_where_the_ground_allows_none()
    {
        _session.BeginTrek(_host);
        var alaron = _session.Game.Party.Members.Single();
        alaron.TakeDamage(5);
        Open(PauseTab.World);
        _session.Press(MenuAction.Accept); // Camp
        Assert.Contains(SessionStep.MenuClosed, Step(() => !_session.Pause!.IsOpen));
        // Camping restores the 5 hp taken.
        Assert.Equal(alaron.MaxHp, alaron.Hp);
        Step(() => _session.CutScene is not null); // the campsite's scene
        Step(() => _session.CutScene is null, () => _session.Press(MenuAction.Accept));

        _session.Trek!.Player.Sphere.Position = new(64 + 8, 0.5f, 128 + 8); // A02, whose terrain allows no camp
        alaron.TakeDamage(5);
        Open(PauseTab.World);
        _session.Press(MenuAction.Accept);
        // A02's terrain has no camp value, unlike A01's, so the camping record's cannotCamp text
        // is shown and the menu stays open.
        Assert.Equal("Not here.", _session.Pause!.World.Message!.Text);
        Assert.True(_session.Pause.IsOpen);
        Assert.NotEqual(alaron.MaxHp, alaron.Hp);
    }

    [Fact]
    public void Help_on_the_system_tab_shows_the_help_script_on_the_backdrop_page()
    {
        var trek = _session.BeginTrek(_host);
        Open(PauseTab.System);
        while (_session.Pause!.System.Items.Current != SystemItem.Help) _session.Press(MenuAction.Down);
        _session.Press(MenuAction.Accept);
        // The help script shows on the trek's backdrop and needs some ticks before it is laid out.
        Step(() => trek.Backdrop?.Layout is not null);
        // The one line of SmallGame's help-mode dialogue.
        Assert.Equal("Start opens the menu.", trek.Backdrop!.Layout!.Text.Text);
        // Accept on the backdrop starts it closing rather than opening a conversation.
        Assert.Equal(PressOutcome.Taken, _session.Press(MenuAction.Accept));
        Assert.True(trek.Backdrop.Closing);
        Assert.Null(trek.Conversation);
    }
}
