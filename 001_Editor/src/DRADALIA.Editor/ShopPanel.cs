/*
 * Shows a shop record: its keeper, its stock with base, shop, buy and sell prices and appraisals,
 * what the party's items would sell for, and a live window. The figures come from a Shop opened in
 * the constructor on a copy of the game's party, so working them out charges the copy's barterer
 * and not the game's. Comparing each member's Stamina before and after that opening shows who
 * bartered and what it cost. When a game is open, OpenWindow opens a second Shop on the game's own
 * party and flags, as a script would, and shows its BarterWindowPanel in _window; the reopen
 * button repeats this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor;

/// <summary>A shop: who keeps it, what it stocks, how it prices and appraises, what the party's inventory sells for, and the window a script opens on it over the editor's game's party.</summary>
public partial class ShopPanel : PagePanel
{
    private readonly EditorGame _game;
    private readonly CharacterRules _rules;
    private readonly ItemCatalog _items;
    private readonly ShopRecord _record;
    private readonly EntityRecord _shopkeeper;
    private readonly IReadOnlyList<string> _common;
    private Party _party;
    private Shop _shop;
    /// <summary>
    /// Stays empty when there is no shopkeeper, since Build then stops before it reads this.
    /// </summary>
    private string _barter = "";

    public ShopPanel(PluginCatalog catalog, EditorGame game, CharacterRules rules, ItemCatalog items, ShopRecord record,
        Action<RecordId> open) : base(catalog, open)
    {
        _game = game; _rules = rules; _items = items; _record = record;
        _shopkeeper = Plugins.TryGet<EntityRecord>(record.Shopkeeper);
        // Null when no strings record is named "Common"; Appraisal then falls back to a plain line
        // number.
        _common = Plugins.All<StringsRecord>("strings").FirstOrDefault(s => s.Name == "Common")?.Lines;
        // A copy of the editor's game's party, or a new game's when there are no character rules.
        _party = _rules is null ? new Party(_items) : EditorCharacters.CopyParty(Plugins, _rules, _game, _items);
        if (_shopkeeper is not null)
        {
            // Each member's Stamina before the shop opens: whoever barters pays some of it.
            List<int> stamina = _party.Members.Select(m => m.Stats.Modified(Stat.Stamina)).ToList();
            _shop = Shop.Open(record, _shopkeeper, _party, _items);
            (Character bartered, int charged) = _party.Members.Select((m, i) => (m, cost: stamina[i] - m.Stats.Modified(Stat.Stamina))).FirstOrDefault(p => p.cost != 0);
            _barter = bartered is null ? "No one barters: no member has Merchant, or the Stamina it costs, so the party's counts as 0."
                : $"{bartered.Name} barters, with Merchant {bartered.Skills.Modified(Skill.Merchant)}, for {charged} Stamina.";
        }
        Build();
        OpenWindow();
    }

    /// <summary>The window last opened on the editor's game; null when there is none.</summary>
    public BarterWindowPanel Window => _window.GetChildren().OfType<BarterWindowPanel>().FirstOrDefault();

    private readonly VBoxContainer _window = new();

    private void Build()
    {
        // _shop is set only when the keeper resolves, so a missing keeper leaves the page with
        // just this line.
        if (_shopkeeper is null || _shop is null) { Line($"No entity {_record.Shopkeeper} runs it."); return; }
        // A keeper with no Merchant value shows 0.
        Body.AddChild(LinkButton(_shopkeeper.Id, $"{_shopkeeper.Name}'s shop, Merchant {_shopkeeper.Skills.Merchant ?? 0}"));
        string names = string.Join(", ", _party.Members.Select(m => m.Name));
        // With a barter factor of 0.2 and a SellShare of 0.5, buying reads × 1.2 and selling ×
        // 0.4.
        Line($"For {(_game is not null && !_game.IsNewGame ? _game.Name + "'s party" : "a new game's party")} ({names}): {_barter} " +
             $"The barter factor is {Num(_shop.Barter)}: buying costs the price × {Num(1 + _shop.Barter)}, and selling pays it × {Num((1 - _shop.Barter) * _items.Rules.SellShare)}.");

        Heading("Stock");
        GridContainer stock = Grid("", "Base", "Shop's", "Buy for", "Sell for", "The party judges");
        foreach (ItemStack stack in _shop.Stock.Stacks)
        {
            stock.AddChild(ItemLink(stack.Item.Id, stack.Item.Icon, stack.Item.Name));
            // The sell column prices a fresh instance of the base item, not the shop's own
            // instance that the "Shop's" and "Buy for" columns use.
            int sell = _shop.SellPrice(new ItemInstance(stack.Item));
            // A sell price of 1 or less is shown as "won't buy".
            Row(stock, $"{stack.Item.Price:N0}", $"{stack.Instance.Price:N0}", $"{_shop.BuyPrice(stack.Instance):N0}",
                sell <= 1 ? "won't buy" : $"{sell:N0}", Appraisal(_shop.Appraise(stack.Instance)));
        }
        Body.AddChild(stock);
        Line("Appraisal is the line the shop shows on C-up; the best appraiser counts, dead or not.", Dim);

        Heading("The party's inventory");
        if (_party.Inventory.Stacks.Count == 0)
            Line("Nothing.", Dim);
        else
        {
            GridContainer held = Grid("", "Held", "Sell for");
            foreach (ItemStack stack in _party.Inventory.Stacks)
            {
                held.AddChild(ItemLink(stack.Item.Id, stack.Item.Icon, stack.Item.Name));
                // Here the held instance itself is priced, so the state of the party's own item
                // counts.
                int sell = _shop.SellPrice(stack.Instance);
                Row(held, $"{stack.Quantity}", sell <= 1 ? "won't buy" : $"{sell:N0}");
            }
            Body.AddChild(held);
        }
        Line("Equipped items must be taken off to sell. The shop doesn't stock what it buys.", Dim);
        // Without a game the page ends here: _window is never added, and OpenWindow returns at
        // once.
        if (_game is null) return;

        Heading("The window");
        Button reopen = new() { Text = "Open again", TooltipText = "Open the shop's window afresh on the game's party, as a script does: the barterer pays its Stamina again." };
        reopen.Pressed += OpenWindow;
        Body.AddChild(reopen);
        Body.AddChild(_window);
    }

    /// <summary>Open the window, over the editor's game's party, the way a script opens it: the core's <see cref="Shop.Open"/>, which pays the barterer's Stamina.</summary>
    private void OpenWindow()
    {
        if (_game is null || _shopkeeper is null) return;
        // The old window is queued for freeing so that only the newest one remains.
        foreach (Node child in _window.GetChildren()) child.QueueFree();
        Party party = _game.Game.Party;
        // The catalog passed here is the one on the game party's inventory, not the panel's
        // _items, and the game's flags go with it.
        Shop shop = Shop.Open(_record, _shopkeeper, party, party.Inventory.Catalog, _game.Game.Flags);
        _window.AddChild(BarterWindowPanel.ForShop(Plugins, _game, shop));
    }

    private string Appraisal(int index)
    {
        int line = 384 + index;
        return _common is not null && line < _common.Count ? _common[line].Replace('\n', ' ') : $"line {line}";
    }
}
