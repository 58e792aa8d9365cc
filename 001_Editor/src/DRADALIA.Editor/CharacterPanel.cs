/*
 * A Godot editor page that shows one entity record as a character sheet and lets the user try
 * experience awards, training and equipment on it. The constructor gathers the trainers and builds
 * the working character. That character is either a fresh one made from the record or the one in
 * the loaded game's party. The constructor also builds the record's own training dialog. Refresh
 * clears the body and rebuilds all of it from _character, _trainer, _gold and the party. Every
 * button and choice handler changes that state and then calls Refresh, directly or through Reset,
 * so the view is always rebuilt rather than patched.
 */
using System.Globalization;
using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;
using DRADALIA.Views;

namespace DRADALIA.Editor;

/// <summary>
/// A general character record as a sheet: what the game records of it, rolled
/// the way the original rolls it — its stats, its skills, its spells — and what
/// the trainer the rules name would teach it, and at what prices the rules say.
/// </summary>
public partial class CharacterPanel : PagePanel
{
    /// <summary>
    /// Null when no game is loaded; InGame is then false and no training dialog is built.
    /// </summary>
    private readonly EditorGame? _game;
    private readonly EntityRecord _entity;
    private readonly CharacterRules _rules;
    private readonly ItemCatalog? _items;
    private readonly Label _result = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
    /// <summary>
    /// Fixed at construction; the "who" choice puts "After a battle" at index 0, so entry i of this
    /// list is choice i + 1.
    /// </summary>
    private readonly List<EntityRecord> _trainers;

    /// <summary>
    /// The sheet being worked on; awards, training and equipping change it in place, and only Build
    /// replaces it.
    /// </summary>
    private Character _character;
    /// <summary>
    /// Null when there is no item catalog, which hides the equipment section; it holds only
    /// _character.
    /// </summary>
    private Party? _party;
    /// <summary>
    /// Null means training after a battle; otherwise it is built from the chosen _trainers entry.
    /// </summary>
    private Trainer? _trainer;
    /// <summary>
    /// The purse for quotes, and for skill and spell training, which take it by ref; Build and the
    /// gold spin box set it.
    /// </summary>
    private uint _gold;
    /// <summary>
    /// Which sheet Build starts from; Reset sets it and Build reads it.
    /// </summary>
    private bool _fromGame;
    // The record's own training dialog, or null where it teaches nothing.
    private TrainingWindowPanel? _window;

    public TrainingWindowPanel? Window => _window;

    public CharacterPanel(
        DRADALIA.Plugins.PluginCatalog catalog,
        EditorGame? game,
        EntityRecord entity,
        CharacterRules rules,
        ItemCatalog? items,
        Action<RecordId> open)
        : base(catalog, open)
    {
        _game = game;
        _entity = entity;
        _rules = rules;
        _items = items;
        // Humanoid and Party entities, plus any the rules name as free trainers, sorted by name
        // without regard to case.
        _trainers = catalog.Plugins
            .All<EntityRecord>("entity")
            .Where(e => e.Category is EntityCategory.Humanoid or EntityCategory.Party
                        || rules.Training.FreeTrainers.Contains(e.Id))
            .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A character in the loaded game's party opens on the game's sheet.
        _fromGame = InGame;
        _character = Build();
        // Its own dialog, as a trainer: only where it teaches a skill or a spell.
        Trainer? trainer = Core.Characters.Trainer.From(entity, rules, catalog.Plugins.Get<SpellRecord>);
        // The dialog needs both a game and an item catalog, and the record must offer at least one
        // skill or spell.
        if (game is not null && items is not null
            && (trainer.SkillsOffered.Any() || trainer.Spells.Count > 0))
        {
            _window = new TrainingWindowPanel(catalog.Plugins, game, trainer);
        }
        // The first build of the body; every later build comes from a handler.
        Refresh();
    }

    /// <summary>
    /// Whether the loaded game, not a new one, has this character in its party.
    /// </summary>
    private bool InGame => _game is { IsNewGame: false } g && g.Game.Party.Contains(_entity.Id);

    /// <summary>
    /// Its level 1 as the game would have it — or the sheet in the game, so
    /// the trainer can be seen at work where its own record is.
    /// </summary>
    private Character Build()
    {
        // On the game's sheet this is the party's gold; otherwise it is a working purse of 10,000.
        _gold = (uint)(_fromGame ? _game!.Game.Party.Gold : 10_000);
        Character? sheet = _fromGame ? _game!.CopyParty().Get(_entity.Id) : null;
        // If the game's party has no such character, or the record's sheet is wanted, a new one is
        // created from the record.
        Character character = sheet ?? EditorCharacters.Create(Plugins, _rules, _entity.Id, _game, _items);
        // A new party is made on each Build, so a reset also drops equipment and inventory changes
        // made here.
        _party = _items is null ? null : new Party(_items);
        _party?.Add(character);
        return character;
    }

    private void Refresh()
    {
        // The dialog outlives the body it's in — a Refresh rebuilds it — so
        // it's taken off before it's freed with it, to be put back in below.
        Window?.GetParent()?.RemoveChild(Window);
        // Everything else in the body goes, including any previous _result placement.
        ClearBody();
        var c = _character;

        Body.AddChild(Header());
        // The choice of sheet is shown only while the loaded game has this character; item 1 is
        // the game's sheet, and choosing an item calls Reset.
        if (InGame)
        {
            var which = new OptionButton
            {
                TooltipText = "Whose sheet: the record's, or the loaded game's.",
            };
            which.AddItem("The record's sheet");
            which.AddItem($"The sheet in {_game!.Name}");
            which.Selected = _fromGame ? 1 : 0;
            which.ItemSelected += i => Reset(i == 1);
            Body.AddChild(which);
        }
        Body.AddChild(Controls());
        _result.Text = _result.Text.Length == 0 ? " " : _result.Text; // the row keeps its place
        Body.AddChild(_result);

        Heading("Attributes");
        // Six columns: Row fills the first five, and the train button or a blank Control fills the
        // sixth.
        GridContainer stats = Grid("", "Base", "Modified", "Base cap", "Raise for", "");
        foreach (Stat stat in Enum.GetValues<Stat>())
        {
            // Level gets a quote too, but its price cell shows text instead and it gets no button.
            TrainingQuote quote = Training.QuoteStat(c, stat);
            Row(stats,
                _rules[stat].Name,
                Num(c.Stats.Base(stat)),
                Modified(c.Stats.Modified(stat), c.Stats.Base(stat)),
                Num(_rules[stat].BaseCap),
                stat is Stat.Level ? "levels by experience" : Price(quote));
            // An empty cell keeps the grid's shape.
            Control button = stat is Stat.Level || _trainer is not null
                ? new Control()
                : TrainButton(quote, () => Training.TrainStat(c, stat),
                    $"{_rules[stat].Name} raised to {c.Stats.Trained(stat) + 1}");
            stats.AddChild(button);
        }
        Body.AddChild(stats);

        Heading("Skills");
        // Read once, before the rows.
        var offered = Training.SkillsOffered(c, _trainer).ToHashSet();
        GridContainer skills = Grid("", "Level", "Modified",
            _trainer is null ? "Raise for, after a battle" : "Raise for, at the trainer", "");
        // Only skills it can learn, or that are offered to it.
        foreach (SkillId skill in SkillId.All.Where(s => c.Skills.CanLearn(s) || offered.Contains(s)))
        {
            // Unlike stat quotes, a skill quote depends on the trainer and on the gold.
            TrainingQuote quote = Training.QuoteSkill(c, skill, _trainer, _gold);
            // With a trainer, an offered skill shows the trainer's own base level, the most it can
            // teach.
            Row(skills,
                _rules[skill].Name + (_trainer is not null && offered.Contains(skill)
                    ? $" (teaches {_trainer.Skills.Base(skill)})" : ""),
                Num(c.Skills.Base(skill)),
                Modified(c.Skills.Modified(skill), c.Skills.Base(skill)),
                offered.Contains(skill) ? Price(quote) : _trainer is null ? "only at a trainer" : "not offered");
            skills.AddChild(offered.Contains(skill)
                ? TrainButton(quote, () => Training.TrainSkill(c, skill, _trainer, ref _gold),
                    $"{_rules[skill].Name} raised to {c.Skills.Base(skill) + 1}")
                : new Control());
        }
        Body.AddChild(skills);
        // Every skill it cannot learn, listed by name below the grid.
        List<string> barred = SkillId.All.Where(s => !c.Skills.CanLearn(s)).Select(s => _rules[s].Name).ToList();
        if (barred.Count > 0)
        {
            Line("Can never learn: " + string.Join(", ", barred) + ".", Dim);
        }

        Heading("Spells");
        // Offered spells come first, then the spells it already knows. Distinct keeps the first
        // occurrence, so a known spell that is also offered appears once, in the offered order.
        List<RecordId> spells = Training.SpellsOffered(c, _trainer).Select(s => s.Id)
            .Concat(c.Spells.Select(s => s.Spell.Id))
            .Distinct().ToList();
        if (spells.Count == 0)
        {
            // Without Wizard there is no way to any spell, and the message says so.
            Line(c.Skills.CanLearn(Skill.Wizard) ? "None." : "None, and it can't learn Wizard, so it can learn no spells.", Dim);
        }
        else
        {
            GridContainer list = Grid("", "Level", "School", "Wizard", "Raise for", "");
            foreach (RecordId id in spells)
            {
                // A known spell comes from the character; an unknown one comes from the plugins. A
                // null level marks it as unknown, which gives "—" and "learnt".
                SpellRecord spell = c.FindSpell(id)?.Spell ?? Plugins.Get<SpellRecord>(id);
                int? level = c.FindSpell(id)?.Level;
                TrainingQuote quote = Training.QuoteSpell(c, spell, _trainer, _gold);
                list.AddChild(LinkButton(id, spell.Name));
                Row(list, level is null ? "—" : Num(level.Value), spell.School.ToString(),
                    Num(spell.Wizard), Price(quote));
                list.AddChild(TrainButton(quote,
                    () => Training.TrainSpell(c, spell, _trainer, ref _gold, out _),
                    level is not null ? $"{spell.Name} raised to {level + 1}" : $"{spell.Name} learnt"));
            }
            Body.AddChild(list);
        }

        // The equipment section needs the party, and so the item catalog.
        if (_party is not null)
        {
            ShowEquipment(_party);
        }

        Heading("In combat");
        // Armour is added to the character's own protection: 3 plus 5 from armour reads
        // "Protection 8 (5 of it from armor and shield)".
        int armour = c.Equipment.ArmorProtection;
        Line($"Protection {c.Protection + armour}"
            + (armour == 0 ? "" : $" ({armour} of it from armor and shield)")
            + $", damage {c.Damage}, morale {_entity.Morale}. "
            + $"Worth {_entity.Experience:N0} experience before the award's × "
            + $"{_rules.Progression.ExpAward.ToString(CultureInfo.InvariantCulture)}.");
        if (_entity.Resistances.Count > 0)
        {
            Line("Takes " + string.Join(", ",
                _entity.Resistances.Select(r => $"{r.Damage.ToString(CultureInfo.InvariantCulture)} × {r.Element} damage")) + ".");
        }
        // Without a party, the record's own weapons, armour and shield are shown as links instead;
        // OfType drops whichever of these is null.
        if (_party is null)
        {
            foreach (RecordId name in _entity.Weapons
                .Append(_entity.Armor).Append(_entity.Shield).OfType<RecordId>())
            {
                Body.AddChild(LinkButton(name, Catalog.Find(name)?.Summary ?? name.ToString()));
            }
        }
        Line("Spell and potion effects, and what enchantments and resistances do, come with combat (2.5).", Dim);
        // The dialog detached at the top of Refresh goes back in last.
        if (Window is not null)
        {
            Heading("As a trainer");
            Body.AddChild(Window);
        }
    }

    /// <summary>
    /// What is worn now and what it does, with Take off per item, what the
    /// party carries, and a choice of items to put on by the rules — one the
    /// party doesn't carry is given to it first.
    /// </summary>
    private void ShowEquipment(Party party)
    {
        Character c = _character;
        Equipment equipment = c.Equipment;
        Heading("Equipment");
        GridContainer worn = Grid("", "", "What it does", "");
        // Weapon, Armor and Shield come first, then each gear item, numbered from 1.
        List<(string Slot, ItemInstance? Item)> slots =
        [
            ("Weapon", equipment.Weapon),
            ("Armor", equipment.Armor),
            ("Shield", equipment.Shield),
            .. equipment.Gear.Select((g, i) => ($"Gear {i + 1}", (ItemInstance?)g)),
        ];
        foreach ((string slot, ItemInstance? item) in slots)
        {
            // Empty slots get no row.
            if (item is null)
            {
                continue;
            }
            worn.AddChild(new Label { Text = slot, Modulate = Dim });
            worn.AddChild(ItemLink(item.Id, item.Item.Icon, item.Item.Name));
            // What the item does and its current state, with empty texts dropped; if nothing is
            // left, the row shows "—".
            List<string> says = ItemText.Does(NameOf, item.Item).Append(ItemText.State(item))
                .Where(t => t.Length > 0).ToList();
            worn.AddChild(new Label { Text = says.Count == 0 ? "—" : string.Join("; ", says) });
            Button takeOff = new()
            {
                Text = "Take off",
                TooltipText = "Into the party's inventory, with its battery and charges.",
            };
            takeOff.Pressed += () =>
            {
                // A failed Unequip is put down to a fixed weapon when the weapon is fixed, and
                // otherwise to a full inventory.
                _result.Text = party.Unequip(c, item)
                    ? $"{item.Item.Name} taken off."
                    : item.Item.Weapon?.Fixed == true
                        ? $"{item.Item.Name} can't be taken off."
                        : "The inventory has no room for it.";
                Refresh();
            };
            worn.AddChild(takeOff);
        }
        // Four children equal the four column headings, so no worn item added a row.
        if (worn.GetChildCount() == 4)
        {
            Line("Nothing.", Dim);
        }
        else
        {
            Body.AddChild(worn);
        }
        if (equipment.Enchantments.Any())
        {
            Line("On while worn: " + string.Join(", ",
                equipment.Enchantments.Select(e => $"{NameOf(e.Spell)} at level {e.Level}")) + ".");
        }
        IReadOnlyList<ItemStack> carried = party.Inventory.Stacks;
        if (carried.Count > 0)
        {
            Line("Carried: " + string.Join(", ", carried
                .Select(s => s.Quantity > 1 ? $"{s.Item.Name} × {s.Quantity}" : s.Item.Name)) + ".", Dim);
        }

        // What can be worn: weapons, armor, shields and any gear but lamp oil,
        // carried items ahead of the not-carried.
        List<Item> wearable = _items!.All
            .Where(i => i.Kind is ItemKind.Weapon or ItemKind.Armor or ItemKind.Shield
                || i.IsGear)
            .OrderBy(i => party.Inventory.Has(i.Id) ? 0 : 1).ThenBy(i => i.Kind)
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        HBoxContainer row = new();
        OptionButton choice = new()
        {
            TooltipText = "An item to put on. If the party doesn't carry it, it's given one first.",
            FitToLongestItem = false,
        };
        foreach (Item item in wearable)
        {
            choice.AddItem($"{item.Name} ({item.Kind}{(party.Inventory.Has(item.Id) ? ", carried" : "")})");
        }
        Button wear = new()
        {
            Text = "Put on",
            TooltipText = "By the core's rules: what it needs, and what it replaces goes to the inventory.",
        };
        // An item given only to be put on is taken back if it can't be.
        wear.Pressed += () =>
        {
            // Selected is -1 when nothing is chosen.
            if (choice.Selected < 0)
            {
                return;
            }
            Item item = wearable[choice.Selected];
            // The item is added only when the party lacks it, and added is true only if that Add
            // succeeded. Equip is tried either way.
            bool added = !party.Inventory.Has(item.Id) && party.Inventory.Add(item);
            EquipRefusal refusal = party.Equip(c, item.Id);
            // Only an item added just now is taken back; an item that was already carried stays.
            if (refusal != EquipRefusal.None && added)
            {
                party.Inventory.Take(item.Id);
            }
            _result.Text = refusal == EquipRefusal.None
                ? $"{item.Name} put on."
                : $"{c.Name} can't put on {item.Name}: {ItemText.Refusal(refusal, item)}";
            Refresh();
        };
        row.AddChild(choice);
        row.AddChild(wear);
        Body.AddChild(row);
    }

    private Control Header()
    {
        Character c = _character;
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 12);
        // Any missing link (no portrait, no PNG asset, or an image that fails to load) leaves the
        // header without a picture.
        if (_entity.Portrait is { } portrait
            && Catalog.Find(portrait)?.Asset("png") is { } image
            && Png.Load(image.Path) is { } picture)
        {
            row.AddChild(new TextureRect
            {
                Texture = ImageTexture.CreateFromImage(picture),
                TextureFilter = TextureFilterEnum.Nearest,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                CustomMinimumSize = new Vector2(picture.GetWidth(), picture.GetHeight()) * 2f,
            });
        }
        VBoxContainer text = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Label name = new() { Text = c.Name };
        name.AddThemeFontSizeOverride("font_size", 20);
        text.AddChild(name);
        // A null NextLevelExp marks the last level.
        string road = c.NextLevelExp is { } next ? $", level {c.Level + 1} at {next:N0}" : ", the last level";
        text.AddChild(new Label
        {
            Text = $"Level {c.Level} · {c.Hp} of {c.MaxHp} hit points · {c.TotalExp:N0} experience{road} · {c.SpendableExp:N0} to spend",
        });
        List<string> kind = [_entity.Category.ToString(), c.Aspect.ToString(),
            c.School == MagicSchool.None ? "unschooled" : $"{c.School} school"];
        // A character without True Name shows the flag that would grant it, if the record names
        // one.
        if (c.TrueName)
        {
            kind.Add("True Name");
        }
        else if (_entity.TrueNameFlag is { } flag)
        {
            kind.Add($"True Name from {flag}");
        }
        if (c.Heavy)
        {
            kind.Add("heavy");
        }
        text.AddChild(new Label { Text = string.Join(" · ", kind), Modulate = Dim });
        row.AddChild(text);
        return row;
    }

    /// <summary>Experience to award, who teaches, the party's gold, and a reset.</summary>
    private Control Controls()
    {
        HFlowContainer row = new();
        row.AddThemeConstantOverride("h_separation", 8);

        SpinBox exp = new() { MinValue = 0, MaxValue = 10_000_000, Step = 50, Value = 1000,
            TooltipText = "Experience to award, before the award multiplier." };
        Button award = new() { Text = "Award experience",
            TooltipText = "As a script or a battle does: × the award multiplier, and any levels it reaches." };
        award.Pressed += () =>
        {
            // The level is read before the award, so a level gained can be told apart from none.
            int level = _character.Level;
            _character.AddExp((int)exp.Value);
            _result.Text = _character.Level > level ? $"Reached level {_character.Level}." : "No new level.";
            Refresh();
        };

        OptionButton who = new() { TooltipText = "Who teaches: no one, after a battle, or a trainer, whose own skills and spells limit what's offered." };
        who.AddItem("After a battle");
        for (int i = 0; i < _trainers.Count; i++)
        {
            who.AddItem($"At {_trainers[i].Name} ({_trainers[i].Id.Key})");
        }
        // The stored trainer is found again by entity and shifted by one for the leading "After a
        // battle" entry.
        who.Selected = _trainer is null ? 0 : _trainers.FindIndex(t => t.Id == _trainer.Entity) + 1;
        who.ItemSelected += i =>
        {
            // Each pick builds a fresh Trainer from the chosen record.
            _trainer = i == 0
                ? null
                : Trainer.From(_trainers[(int)i - 1], _rules, Plugins.Get<SpellRecord>);
            Refresh();
        };

        Label goldLabel = new() { Text = "Party gold" };
        SpinBox gold = new() { MinValue = 0, MaxValue = 10_000_000, Step = 10, Value = _gold };
        // New gold changes every skill and spell quote, so the sheet is rebuilt.
        gold.ValueChanged += v => { _gold = (uint)v; Refresh(); };

        Button reset = new() { Text = "Reset", TooltipText = "Back to the sheet as it started." };
        // Reset starts again from the same source as the current sheet.
        reset.Pressed += () => Reset(_fromGame);

        row.AddChild(exp);
        row.AddChild(award);
        row.AddChild(who);
        row.AddChild(goldLabel);
        row.AddChild(gold);
        row.AddChild(reset);
        return row;
    }

    /// <summary>
    /// Build also resets _gold. _trainer is kept, and so is the shown trainer choice.
    /// </summary>
    private void Reset(bool fromGame)
    {
        _fromGame = fromGame;
        _character = Build();
        _result.Text = "";
        Refresh();
    }

    /// <summary>
    /// The done text is fixed when the button is built; the price shown afterwards is what train
    /// reports as paid.
    /// </summary>
    private Button TrainButton(TrainingQuote quote, Func<TrainingQuote> train, string done)
    {
        // A refused quote leaves the button disabled, and its tooltip gives the reason.
        Button button = new() { Text = "+", Disabled = !quote.Allowed,
            TooltipText = quote.Allowed ? "Train it." : Refusal(quote.Refusal) };
        button.Pressed += () =>
        {
            TrainingQuote paid = train();
            _result.Text = paid.Allowed ? $"{done}, for {Price(paid)}." : Refusal(paid.Refusal);
            Refresh();
        };
        return button;
    }

    /// <summary>
    /// Any other refusal gives an empty text.
    /// </summary>
    private static string Refusal(TrainingRefusal refusal) => refusal switch
    {
        TrainingRefusal.CantLearn => "It can't learn that.",
        TrainingRefusal.TrainerKnowsNoMore => "The trainer knows it no better.",
        TrainingRefusal.AtMost => "It's at its most.",
        TrainingRefusal.WizardTooLow => "Its Wizard skill is too low for that spell.",
        TrainingRefusal.WrongSchool => "That spell is of another school.",
        TrainingRefusal.CantAfford => "It can't afford that.",
        _ => "",
    };

    /// <summary>
    /// CantLearn with no experience cost shows "—". CantAfford and a CantLearn that has a cost fall
    /// through to the price, so 1,200 experience and no gold reads "1,200 experience".
    /// </summary>
    private static string Price(TrainingQuote quote) => quote.Refusal switch
    {
        TrainingRefusal.CantLearn when quote.Exp == 0 => "—",
        TrainingRefusal.AtMost => "at its most",
        TrainingRefusal.TrainerKnowsNoMore => "the trainer knows no more",
        TrainingRefusal.WizardTooLow => "Wizard too low",
        TrainingRefusal.WrongSchool => "another school",
        _ => quote.Gold > 0 ? $"{quote.Exp:N0} experience and {quote.Gold:N0} gold" : $"{quote.Exp:N0} experience",
    };

    /// <summary>
    /// A changed value also shows the signed difference: 12 on a base of 10 reads "12 (+2)", and 8
    /// reads "8 (-2)".
    /// </summary>
    private static string Modified(int modified, int @base)
        => modified == @base ? Num(modified) : $"{modified} ({modified - @base:+0;-0})";
}
