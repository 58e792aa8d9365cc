/*
 * Drives the pause menu, shops, loot piles, training, the title screen and name entry through menu
 * actions, as a player would, against a new small game. The test class is also the menu's
 * IPauseMenuHost: cues are dropped, and Save writes the game to the given path and records it in
 * _saved so a test can read the file back. Windows scroll before they take input and after they
 * close, so tests wrap their presses in Opened, Frames and Closed. Other tests call the party,
 * crafting, shop and training methods directly to check each refusal.
 */
using DRADALIA.Core;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Scripts;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Plugins.Saves;

namespace DRADALIA.Tests.Core;

public sealed class MenuTests : IDisposable, IPauseMenuHost
{
    private readonly SmallGame _small = new();
    private readonly GameState _game;
    private readonly PauseMenu _menu;
    private readonly List<string> _saved = [];

    public MenuTests()
    {
        _game = _small.NewGame();
        // The saves folder sits inside the small game's folder, and the place callback always
        // returns chunk 1, 1 of mapset 0 with false.
        _menu = new PauseMenu(_game, new Settings(), Path.Combine(_small.Folder, "saves"),
            () => (new ChunkRef(RecordId.Decimal("mapset", 0), 1, 1), false), this, new StickRepeat());
    }

    public void Dispose() => _small.Dispose();

    /// <summary>
    /// Cues are dropped, and no test here checks them.
    /// </summary>
    void IPauseMenuHost.Cue(PauseMenuCue cue) { }
    string? IPauseMenuHost.Save(string path)
    {
        SaveFile.Write(path, _game.Save());
        _saved.Add(path);
        return null;
    }

    /// <summary>Steps the menu's scroll until the window takes input.</summary>
    private void Opened()
    {
        // Passes the frame number and 60 for at most 600 frames, until Taking turns true. The
        // assert fails if the window never takes input.
        for (var frame = 0; frame < 600 && !_menu.Taking; frame++) _menu.Step(frame, 60);
        Assert.True(_menu.Taking);
    }

    /// <summary>
    /// IsType fails the test whenever another window is showing, so every use of this also checks
    /// which window is open.
    /// </summary>
    private PartyMenu PartyWindow => Assert.IsType<PartyMenu>(_menu.Window);

    private void Frames(int count)
    {
        // Each frame passes 60 twice, unlike Opened, which passes the frame counter first.
        for (var i = 0; i < count; i++) _menu.Step(60, 60);
    }

    /// <summary>Moves the party window's cursor down to a row and presses Accept on it.</summary>
    private void Accept(int row)
    {
        while (PartyWindow.Cursor < row) _menu.Press(MenuAction.Down);
        // Rows are reached with Down only, so callers must ask for a row at or below the cursor.
        Assert.True(_menu.Press(MenuAction.Accept));
    }

    /// <summary>
    /// FindIndex gives -1 for an item missing from the rows, and the loop then presses Accept on
    /// the current row.
    /// </summary>
    private void Use(string item) => Accept(PartyWindow.Inventory.Rows.ToList().FindIndex(r => r.Item.Name == item));

    [Fact]
    public void The_party_tab_equips_armor_and_refuses_an_axe_too_heavy()
    {
        _game.Party.Inventory.Add(RecordId.Hex("armor", 0x201));
        _game.Party.Inventory.Add(RecordId.Hex("weapon", 0x202));
        _menu.Open(PauseTab.Party);
        Opened();
        var alaron = _game.Party.Members.Single();

        Use("Leather armor");
        Assert.Equal("Leather armor", alaron.Equipment.Armor?.Item.Name);
        Assert.Null(PartyWindow.Message);

        Use("War axe");
        // The axe is refused: a message shows, the sword stays equipped and the axe stays in the
        // inventory.
        Assert.NotNull(PartyWindow.Message);
        Assert.Equal("Short sword", alaron.Equipment.Weapon?.Item.Name);
        Assert.True(_game.Party.Inventory.Has(RecordId.Hex("weapon", 0x202)));
    }

    [Fact]
    public void The_party_tab_brews_a_potion_from_herbs()
    {
        var herb = RecordId.Hex("item", 2);
        _game.Party.Inventory.Add(herb, 2);
        _menu.Open(PauseTab.Party);
        Opened();
        for (var i = 0; i < 2; i++, Frames(60)) _menu.Press(MenuAction.Left); // Inventory, Spells, Skills
        Assert.Equal(PartyList.Skills, PartyWindow.List);
        // The Alchemist row is found by its skill slot, not by its row position.
        Accept(PartyWindow.Skills.Rows.ToList().FindIndex(r => r.Skill.Slot == 0)); // Alchemist
        Frames(10);
        // With two herbs, the crafting window offers exactly one recipe.
        Assert.Equal("Healing potion", Assert.Single(PartyWindow.Crafting!.Rows.Rows).Text);
        Assert.True(_menu.Press(MenuAction.Accept));
        // Accept brews the potion: the herbs are used up and item 6 is added.
        Assert.False(_game.Party.Inventory.Has(herb));
        Assert.True(_game.Party.Inventory.Has(RecordId.Hex("item", 6)));
    }

    /// <summary>What a keeper's script ending in a shop or a lesson hands the host.</summary>
    private Transition After(ScriptEndKind kind, int keeper) =>
        Assert.Single(Transition.AfterScript(_game, new ScriptEnding(kind, null, null, 0, false), RecordId.Hex("entity", keeper)));

    [Fact]
    public void A_shop_sells_its_stock_and_buys_it_back_at_its_prices()
    {
        _menu.OpenShop(Assert.IsType<Transition.OpenShop>(After(ScriptEndKind.Shop, 0x400)).Shop);
        Opened();
        var shop = Assert.IsType<BarterMenu>(_menu.Window);
        _menu.Press(MenuAction.Accept); // buy the rope: 10 and the merchant's 2 × 10 %
        // The 88 is the new game's 100 gold less the 12 asked for the rope.
        Assert.Equal(88u, _game.Party.Gold);

        _menu.Press(MenuAction.Right); // to the party's side
        while (shop.Party.Inventory.Current?.Item.Name != "Rope") _menu.Press(MenuAction.Down);
        _menu.Press(MenuAction.Accept);
        _menu.Press(MenuAction.Down); // sell one
        _menu.Press(MenuAction.Accept);
        Assert.Equal(92u, _game.Party.Gold); // 10, less 20 %, half of it
        // Selling one rope empties the stack, so the party held only the rope it bought.
        Assert.False(_game.Party.Inventory.Has(RecordId.Hex("item", 5)));
    }

    [Fact]
    public void What_the_party_drops_onto_a_loot_pile_lies_on_it()
    {
        _game.Party.Inventory.Add(RecordId.Hex("item", 5));
        // The pile starts empty and is built over the game's item table.
        _menu.OpenLoot(new ItemPile(_game.Items), 0);
        Opened();
        var loot = Assert.IsType<BarterMenu>(_menu.Window);
        _menu.Press(MenuAction.Right); // to the party's side
        while (loot.Party.Inventory.Current?.Item.Name != "Rope") _menu.Press(MenuAction.Down);
        _menu.Press(MenuAction.Accept);
        _menu.Press(MenuAction.Down); // drop one
        _menu.Press(MenuAction.Accept);
        Assert.False(_game.Party.Inventory.Has(RecordId.Hex("item", 5)));
        // The dropped rope is the pile's only row.
        Assert.Equal("Rope", Assert.Single(loot.Pile.Rows).Item.Name);
    }

    [Fact]
    public void A_trainer_raises_a_skill_for_experience_and_gold()
    {
        var alaron = _game.Party.Members.Single();
        alaron.AddExp(50);
        _menu.OpenTraining(Assert.IsType<Transition.OpenTraining>(After(ScriptEndKind.Train, 0x401)).Trainer);
        Opened();
        _menu.Press(MenuAction.Accept); // asks the price
        _menu.Press(MenuAction.Accept); // yes
        // Warrior goes from 1 to 2 after the price is asked and accepted.
        Assert.Equal(2, alaron.Skills.Base(Skill.Warrior));
        // The lesson costs 40 gold and 4 experience, so 100 − 40 leaves 60 gold and 50 − 4 leaves
        // 46 experience.
        Assert.Equal((60u, 46u), (_game.Party.Gold, alaron.SpendableExp)); // (1 + 1) × 20 gold, (1 + 1)² experience
    }

    /// <summary>Steps the menu until it has closed, and the way it was left.</summary>
    private PauseExit Closed()
    {
        PauseExit? exit = null;
        // Returns the first non-null exit within 600 frames, and IsOpen must be false by then.
        for (var frame = 0; frame < 600 && exit is null; frame++) exit = _menu.Step(60, 60);
        Assert.False(_menu.IsOpen);
        return exit!;
    }

    [Fact]
    public void The_world_tab_shows_the_journal_and_camps_where_the_ground_allows()
    {
        // Setting flag 4 adds a journal entry, as in the flag tests.
        _game.Flags.Set(RecordId.Decimal("flag", 4), true); // its journal entry
        _menu.Open(PauseTab.World);
        Opened();
        _menu.Press(MenuAction.Down);
        _menu.Press(MenuAction.Accept);
        // Newest marks the entry that flag 4 just added.
        var entry = _menu.World.Journal!.Items.Single(i => i.Newest);
        Assert.Equal("The gate stands open.", entry.Text);

        _menu.Press(MenuAction.Back);
        Frames(60);
        _menu.Press(MenuAction.Up);
        _menu.Press(MenuAction.Accept); // camp: terrain 0 allows it
        // The menu closes with the Camp exit code.
        Assert.Equal(PauseExitCode.Camp, Closed().Code);
    }

    [Fact]
    public void The_system_tab_saves_the_game_to_a_new_file()
    {
        _menu.Open(PauseTab.System);
        Opened();
        _menu.Press(MenuAction.Accept); // Save Game
        Frames(10);
        _menu.Press(MenuAction.Accept); // Save, on the blank page
        Frames(10);
        var path = Assert.Single(_saved);
        // The first save into the empty saves folder is named save001.json.
        Assert.Equal("save001.json", Path.GetFileName(path));
        // Reading the file back finds GameState.Alaron as the party's only member.
        Assert.Equal(GameState.Alaron, SaveFile.Read(path).Party.Members.Single().Entity);
        Assert.Equal(SystemPage.List, _menu.System.Page);
        // After saving, the System tab is back on its list and nothing is left unsaved.
        Assert.False(_menu.Unsaved);
    }

    [Fact]
    public void The_title_opens_its_menu_and_a_new_game_takes_the_name_typed()
    {
        // The title's menu is passed as a factory for a title-mode SystemMenu over the same
        // settings and saves folder.
        var title = new TitleScreen(_game, () => new SystemMenu(_small.Plugins, new Settings(), _game.Party,
            Path.Combine(_small.Folder, "saves"), title: true), _ => { }, cards: false, skippable: true, place: 0);
        // Each step passes a callback that always returns false.
        void Steps(int count) { for (var i = 0; i < count; i++) title.Step(_ => false); }
        Steps(20);
        // Twenty steps bring the logo to full alpha.
        Assert.Equal(255, title.LogoAlpha);
        title.Press(MenuAction.Start);
        Steps(20);
        title.Press(MenuAction.Accept); // New Game
        Steps(10);
        var entry = title.Menu!.Rename!;
        // New Game opens name entry seeded with the leader's name.
        Assert.Equal("Alaron", entry.Name);

        // Six rub-outs clear the six letters of Alaron, and the typed letters come out as Kai with
        // the first one capitalised.
        for (var i = 0; i < 6; i++) title.Menu.RubOutName();
        foreach (var c in "kai") title.Menu.TypeName(c);
        Assert.Equal("Kai", entry.Name);
        title.Menu.ConfirmName();
        PauseExit? exit = null;
        // TakeExit is read after each step, for at most 30 steps.
        for (var i = 0; i < 30 && exit is null; i++, exit = title.TakeExit()) title.Step(_ => false);
        Assert.Equal(PauseExit.NewGame("Kai"), exit);
    }

    [Fact]
    public void Gear_is_refused_to_one_without_its_skill()
    {
        var alaron = _game.Party.Members.Single();
        foreach (var gear in new[] { RecordId.Hex("armor", 0x203), RecordId.Hex("weapon", 0x204) })
        {
            _game.Party.Inventory.Add(gear);
            Assert.Equal(EquipRefusal.CantUse, _game.Party.Equip(alaron, gear));
        }
        // Both pieces of gear were refused, so the sword stays in hand and the shield slot stays
        // empty.
        Assert.Equal(("Short sword", null), (alaron.Equipment.Weapon?.Item.Name, alaron.Equipment.Shield));
    }

    [Fact]
    public void Gear_worn_past_an_emptied_slot_is_still_found()
    {
        var alaron = _game.Party.Members.Single();
        foreach (var item in new[] { 5, 1, 2 })
            Assert.Equal(EquipRefusal.None, alaron.Equipment.EquipGear(new ItemInstance(_game.Items[RecordId.Hex("item", item)])));
        // Items 5, 1 and 2 were all equipped, so emptying slot 0 leaves a gap before item 2, which
        // HasItem must still find.
        alaron.Equipment.RemoveGear(0);
        Assert.True(_game.Party.HasItem(RecordId.Hex("item", 2)));
    }

    [Fact]
    public void A_shop_refuses_what_the_party_cannot_pay_or_does_not_hold_or_what_is_worth_nothing()
    {
        var shop = Assert.IsType<Transition.OpenShop>(After(ScriptEndKind.Shop, 0x400)).Shop;
        var (rope, spice) = (RecordId.Hex("item", 5), RecordId.Hex("item", 1));
        _game.Party.Gold = 11;
        Assert.Equal(TradeResult.CantAfford, shop.Buy(rope)); // 12 asked
        // Selling a rope the party does not hold gives NoneLeft.
        Assert.Equal(TradeResult.NoneLeft, shop.Sell(rope, 1));
        _game.Party.Inventory.Add(spice);
        Assert.Equal(TradeResult.Refused, shop.Sell(spice, 1)); // 2, less 20 %, halved: under 1
        // None of the refused trades took or paid any gold.
        Assert.Equal(11u, _game.Party.Gold);
        Assert.IsType<Transition.Say>(After(ScriptEndKind.Shop, 0x401)); // the soldier keeps none
    }

    [Fact]
    public void Brewing_is_refused_without_the_herbs_and_below_the_recipe_the_herbs_are_lost()
    {
        var alaron = _game.Party.Members.Single();
        var recipe = _small.Plugins.Get<RecipeRecord>(RecordId.Decimal("recipe", 0));
        var herb = RecordId.Hex("item", 2);
        _game.Party.Inventory.Add(herb);
        Assert.Equal(CraftResult.MissingIngredients, Crafting.Brew(_game.Party, alaron, recipe, _game.Random.World));
        // One herb is too few for the recipe, and the herb is kept.
        Assert.Equal(1, _game.Party.Inventory.Count(herb));

        _game.Party.Inventory.Add(herb);
        // With two herbs but the recipe's level raised to 3, brewing fails with TooLow and the
        // herbs are used up anyway.
        Assert.Equal(CraftResult.TooLow, Crafting.Brew(_game.Party, alaron, recipe with { Level = 3 }, _game.Random.World));
        Assert.False(_game.Party.Inventory.Has(herb));
    }

    [Fact]
    public void A_lesson_is_refused_without_the_experience_or_gold_a_skill_the_trainer_lacks_or_one_the_student_cannot_learn()
    {
        var alaron = _game.Party.Members.Single();
        var trainer = Assert.IsType<Transition.OpenTraining>(After(ScriptEndKind.Train, 0x401)).Trainer;
        // Each quote is checked against the gold passed in, not against the party's purse.
        TrainingRefusal Quote(Skill skill, uint gold) => Training.QuoteSkill(alaron, skill, trainer, gold).Refusal;

        Assert.Equal(TrainingRefusal.CantAfford, Quote(Skill.Warrior, 100)); // no experience yet
        alaron.AddExp(50);
        // Once there is experience, 39 gold is one short of the 40 that the lesson costs, (1 + 1)
        // × 20.
        Assert.Equal(TrainingRefusal.CantAfford, Quote(Skill.Warrior, 39));
        Assert.Equal(TrainingRefusal.None, Quote(Skill.Warrior, 40));
        Assert.Equal(TrainingRefusal.TrainerKnowsNoMore, Quote(Skill.Thief, 100));
        Assert.Equal(TrainingRefusal.CantLearn, Quote(Skill.Healer, 100));
    }

    [Fact]
    public void A_name_keeps_to_ten_letters_and_an_empty_one_is_no_name()
    {
        var entry = new NameEntry("");
        foreach (var c in "abcdefghijkl") entry.Type(c);
        Assert.Equal("Abcdefghil", entry.Name); // the last slot takes each letter past the tenth
        // Type returns false for a character it does not accept.
        Assert.False(entry.Type('~'));
        entry.Confirm();
        Assert.Equal("Abcdefghil", entry.Chosen);

        var blank = new NameEntry("Al");
        blank.RubOut();
        blank.RubOut();
        blank.Confirm();
        // Rubbing out both letters of Al and confirming cancels the entry with no chosen name.
        Assert.Equal((true, null), (blank.Cancelled, blank.Chosen));
    }
}
