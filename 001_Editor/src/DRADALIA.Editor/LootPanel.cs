/*
 * Shows one loot record as a page: its gold range, reagent and drop chances, and a rolls section.
 * Both buttons call the core's Containers.Roll with the same Lcg, so single rolls and the
 * 10,000-roll summary draw from one random stream. A single roll is printed to the _rolls list.
 * When a game is open and the roll gave items, they are gathered into an ItemPile and shown in a
 * loot BarterWindowPanel in _window, which replaces the previous one. The summary counts how often
 * each item appears and gives the average gold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Editor;

/// <summary>A loot: the gold it gives, the reagent chance and count, the drop list with its chances and counts, and rolls of it, one at a time or many.</summary>
public partial class LootPanel : PagePanel
{
    private readonly ItemCatalog _items;
    private readonly LootRecord _loot;
    private readonly EditorGame _game;
    /// <summary>
    /// Seeded once per panel from Random.Shared, so two panels on the same loot roll different
    /// sequences.
    /// </summary>
    private readonly Lcg _random = new((uint)Random.Shared.Next());
    /// <summary>
    /// Holds one label per roll or summary; Show trims it to the newest 12.
    /// </summary>
    private readonly VBoxContainer _rolls = new();
    private readonly VBoxContainer _window = new();

    public LootPanel(PluginCatalog catalog, EditorGame game, ItemCatalog items, LootRecord loot, Action<RecordId> open) : base(catalog, open)
    {
        _items = items; _loot = loot; _game = game;
        Build();
    }

    /// <summary>The window the last roll opened in the editor's game; null until a roll gives items while a game is open.</summary>
    public BarterWindowPanel Window => _window.GetChildren().OfType<BarterWindowPanel>().FirstOrDefault();

    private void Build()
    {
        LootRecord r = _loot;
        Label title = new() { Text = r.Name };
        title.AddThemeFontSizeOverride("font_size", 20);
        Body.AddChild(title);
        // The stored bounds are shown multiplied by two: GoldMin 5 and GoldMax 20 read "10 to 40".
        Line($"Gold: {r.GoldMin * 2:N0} to {r.GoldMax * 2:N0}, rolled between the bounds and doubled. Opening a container that names it gives this instead of the container's own gold.");
        Heading("What it gives");
        GridContainer drops = Grid("", "Chance", "Count");
        InventoryRecord rules = _items.Rules;
        // The reagent row is listed before the drops and names the three reagent records taken
        // from the inventory rules.
        drops.AddChild(new Label { Text = $"{NameOf(rules.Spice)}, {NameOf(rules.Herb)} or {NameOf(rules.Gemstone)}, picked first" });
        Row(drops, $"{r.ReagentChance}%", Count(r.ReagentMin, r.ReagentMax));
        for (int i = 0; i < r.Drops.Count; i++)
        {
            LootDrop d = r.Drops[i];
            // A null item, or one the catalog doesn't hold, gets a dimmed plain label ("nothing"
            // for null) instead of a link.
            if (d.Item is { } item && _items.TryGet(item) is { } it) drops.AddChild(ItemLink(item, it.Icon, it.Name));
            else drops.AddChild(new Label { Text = d.Item?.ToString() ?? "nothing", Modulate = Dim });
            // Only the first two drops show a min-to-max count; every later drop is shown with a
            // count of 1.
            Row(drops, $"{d.Chance}%", i < 2 ? Count(d.Min, d.Max) : "1");
        }
        Body.AddChild(drops);
        Line("A roll at 0% never hits, and an empty roll that hits gives nothing.", Dim);
        Line($"Beaten enemies drop their armor {r.ArmorChance}%, shield {r.ShieldChance}% and weapons {string.Join(", ", r.WeaponChances.Select(c => $"{c}%"))} of the time, which combat's rewards read (2.5).", Dim);

        Heading("Rolls");
        HBoxContainer actions = new();
        Button once = new() { Text = "Roll", TooltipText = "As a container opens: the core's Containers.Roll, in the loot window against the editor's game." };
        once.Pressed += () => Roll();
        Button many = new() { Text = "Roll 10,000 times", TooltipText = "How often each item comes, and how much gold on average." };
        many.Pressed += RollMany;
        actions.AddChild(once); actions.AddChild(many);
        Body.AddChild(actions);
        Body.AddChild(_rolls);
        Body.AddChild(_window);
    }

    /// <summary>Roll once: show what was rolled and, against the editor's game, open the loot window on the items it gave. Each roll replaces the last window.</summary>
    public void Roll()
    {
        LootRoll roll = Containers.Roll(_loot, _items.Rules, _random);
        Show(roll);
        // The old window is queued for freeing first, so a roll with no items, or with no game
        // open, leaves the window area empty.
        foreach (Node child in _window.GetChildren()) child.QueueFree();
        // The rolled ids and counts are added to a pile so the window receives item stacks.
        ItemPile pile = new(_items);
        foreach ((RecordId id, int count) in roll.Items) pile.Add(id, count);
        if (_game is not null && pile.Stacks.Count > 0)
            _window.AddChild(BarterWindowPanel.ForLoot(Catalog.Plugins, _game, pile, roll.Gold, "A roll of " + _loot.Name));
    }

    /// <summary>
    /// Equal bounds print one number: Count(3, 3) gives "3" and Count(1, 4) gives "1 to 4".
    /// </summary>
    private static string Count(int min, int max) => min == max ? $"{min}" : $"{min} to {max}";

    private void Show(LootRoll roll)
    {
        List<string> items = roll.Items.Select(i => ItemText.Stack(i.Item, i.Count, _items)).ToList();
        _rolls.AddChild(new Label { Text = $"{roll.Gold:N0} gold{(items.Count > 0 ? ", " + string.Join(", ", items) : "")}", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // RemoveChild comes before QueueFree so the child count drops at once; QueueFree alone
        // defers removal to the end of the frame, and the loop would never end.
        while (_rolls.GetChildCount() > 12) { Node last = _rolls.GetChild(0); _rolls.RemoveChild(last); last.QueueFree(); }
    }

    private void RollMany()
    {
        long gold = 0;
        // For each item this holds the number of rolls that gave it and the total quantity across
        // them; GetValueOrDefault starts a new item at (0, 0).
        Dictionary<RecordId, (int Rolls, long Quantity)> tally = [];
        for (int i = 0; i < 10000; i++)
        {
            LootRoll roll = Containers.Roll(_loot, _items.Rules, _random);
            gold += roll.Gold;
            foreach ((RecordId item, int count) in roll.Items)
            {
                (int rolls, long quantity) = tally.GetValueOrDefault(item);
                tally[item] = (rolls + 1, quantity + count);
            }
        }
        // Most frequent items come first. The percent is 100 × Rolls / 10000 and the count per hit
        // is Quantity / Rolls, so an item that appears in 2,500 rolls with 5,000 in total reads
        // "in 25% (2 each time)".
        IEnumerable<string> stats = tally.OrderByDescending(g => g.Value.Rolls).Select(g =>
            $"{_items.TryGet(g.Key)?.Name ?? g.Key.ToString()} in {100.0 * g.Value.Rolls / 10000:0.#}% ({(double)g.Value.Quantity / g.Value.Rolls:0.##} each time)");
        // Average gold is the long total divided by 10000.0, so a total of 123,456 reads "12.3".
        _rolls.AddChild(new Label { Text = $"Over {10000:N0} rolls: {gold / 10000.0:0.#} gold on average; " + (tally.Count == 0 ? "no items." : string.Join(", ", stats) + "."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = Dim });
    }
}
