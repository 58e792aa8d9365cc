using System.Collections.Generic;
using System.Linq;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Flags;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Ui;

/// <summary>
/// Loot and Shop share one frame: the pile list and the party's inventory side by side. Loot lets you
/// take items and drop your own onto the pile; a shop lets you buy from its stock and sell your items
/// for a quantity you pick.
/// </summary>
public sealed class BarterMenu : IPartyWindow
{
    /// <summary>The pile list's rectangle, for loot and shops alike.</summary>
    public static readonly ScreenRect ClassicPile = new(20, 88, 157, 166);
    public static readonly ListLayout PileLayout = new(ClassicPile, 13);

    private readonly FlagNetwork? _flags;

    public MenuOverlay Overlay { get; } = new();

    private BarterMenu(PartyMenu party, LootWindow? loot, Shop? shop, FlagNetwork? flags)
    {
        Party = party;
        Loot = loot;
        Shop = shop;
        _flags = flags;
        // Built after Loot and Shop are set, because PileRows reads them. The pile starts active
        // only when it has rows, so an empty chest or shop opens on the party's side.
        Pile = PileLayout.List(PileRows());
        OnPile = Pile.Rows.Count > 0;
    }

    /// <summary>Opening a chest: the pile is what's there.</summary>
    public static BarterMenu ForLoot(PluginSet plugins, Party party, ItemPile loot, int gold, FlagNetwork flags, IRandom? random = null, int member = 0) =>
        new(PartyMenu.From(plugins, party, member, random), LootWindow.Showing(loot, gold, party, party.Inventory.Catalog, flags), null, flags);

    /// <summary>Opening a shop: its stock is the pile.</summary>
    public static BarterMenu ForShop(PluginSet plugins, Shop shop, IRandom? random = null, int member = 0) =>
        new(PartyMenu.From(plugins, shop.Party, member, random), null, shop, shop.Flags);

    public PartyMenu Party { get; }
    PartyMenu IPartyWindow.Menu => Party;
    bool IPartyWindow.ChangesMember => false;
    void IPartyWindow.ChangeMember(int by) { }
    void IPartyWindow.Sideways(int direction)
    {
        // Negative (left) goes to the pile, anything else to the party.
        if (direction < 0) ShowPile();
        else ShowParty();
    }
    bool IPartyWindow.Appraise()
    {
        Appraise();
        return true;
    }
    public LootWindow? Loot { get; }
    public Shop? Shop { get; }

    /// <summary>What's for sale / left behind.</summary>
    public MenuList<InventoryRow> Pile { get; }

    /// <summary>True when the pile list is the active one. You move between them with left/right,
    /// unless a popup is up, in which case the cursor stays put.</summary>
    public bool OnPile { get; private set; }

    public RecordId Title => Shop is null ? MenuImages.TreasureTitle : MenuImages.BuyTitle;
    public RecordId PartyTitle => Shop is null ? MenuImages.InventoryTitle : MenuImages.SellTitle;

    /// <summary>The bottom-right figure for whatever the cursor is on: the gold in the chest while
    /// looting, what the highlighted item is worth to either side otherwise. Blank on an empty list.</summary>
    public string PileLine
    {
        get
        {
            // With no shop this menu is always the loot kind (ForLoot passes a window, ForShop a
            // shop), so Loot is set here.
            if (Shop is not { } shop) return Party.Text.Format(530, Loot!.Gold);
            MenuList<InventoryRow> list = OnPile ? Pile : Party.Inventory;
            if (list.Current is not { } row) return " ";
            // Pile rows are priced as the shop sells them, party rows as the shop buys them.
            return Party.Text.Format(531, OnPile ? shop.BuyPrice(row.Instance) : shop.SellPrice(row.Instance));
        }
    }

    public MenuMessage? Message => Overlay.Message;

    public string? Help => Overlay.Help;
    public BarterConfirm? Confirm { get; private set; }
    public MenuChoice? Choice => Overlay.Choice;
    public bool HasPopup => Overlay.HasPopup || Confirm is not null;

    /// <see cref="InventoryMenu.DetailsPane"/>: the item details panel, opened only when no popup is up
    /// and the cursor is on an item.
    public DetailsPane DetailsPane => Overlay.Details;
    /// <summary>
    /// Details open only when no popup is up and the cursor is on an item.
    /// </summary>
    public void PressDetails() => Overlay.PressDetails(!HasPopup && Details() is not null);
    public void ReleaseDetails() => Overlay.ReleaseDetails();

    /// <summary>Set by Leave: close and go back to the world.</summary>
    public bool Closed { get; private set; }

    public Rgba PopupHighlight => Overlay.Highlight;

    /// <summary>Makes the pile the active list, if it has rows.</summary>
    public void ShowPile() { if (!HasPopup && Pile.Rows.Count > 0) OnPile = true; }
    /// <summary>…and back to your own items.</summary>
    public void ShowParty() { if (!HasPopup) OnPile = false; }

    public void MoveCursor(int by)
    {
        if (Confirm is { } confirm) { confirm.Options.Move(by); return; }
        // Help scrolling takes the arrows first; any other popup keeps both lists still.
        if (Overlay.MoveCursor(by) || HasPopup) return;     // Help scrolled or a dialogue up: it owns the arrows
        (OnPile ? Pile : Party.Inventory).Move(by);
    }
    /// <summary>A click on a row: that side's list takes over, so <see cref="Take"/> and <see cref="Ask"/>
    /// meet whatever the cursor was pointed at.</summary>
    public void Point(bool pile, int row) { if (!HasPopup && (!pile || Pile.Rows.Count > 0)) { OnPile = pile; (pile ? Pile : Party.Inventory).Point(row); } }
    public MenuDetails? Details() => (OnPile ? Pile : Party.Inventory).Current is { } row ? Party.ItemDetails(row.Instance) : null;

    public void Step() { Party.Step(); Overlay.Step(); }

    // ---- dispatch ----------------------------------------------------------------------------

    public void Accept()
    {
        // Order matters: an open message or help swallows the press before any confirm, choice or
        // details pane is looked at.
        if (Overlay.Dismiss()) return;
        if (Confirm is { } confirm) Trade(confirm);
        else if (Choice is { } ends) Leave(ends);
        else if (DetailsPane.Showing) return;
        else if (OnPile) Take();
        else Ask();
    }

    public bool Back()
    {
        if (Overlay.Dismiss()) return true;                     // closes help OR message
        if (Confirm is not null || Choice is not null || DetailsPane.Showing) return true;
        // False means nothing holds the menu open: shops and emptied chests close at once.
        if (Loot is null || Loot.Loot.Stacks.Count == 0) return false;       // emptied: nothing lost by going
        // If the chest can be left, ask first; otherwise show a message and stay.
        if (Loot.CanLeave) Overlay.Ask(MenuChoice.Question(Party.Text[485], [Party.Text[487], Party.Text[486]]));
        else Overlay.Say(new MenuMessage(Party.Text[532], false, Box: (155, 40), Wrap: 150));
        return true;
    }

    /// <summary>Clears a message, if one is up.</summary>
    public bool CloseMessage() => Overlay.CloseMessage();

    public void Appraise()
    {
        if (CloseMessage() || HasPopup) return;
        if (Shop is not { } shop || !OnPile || Pile.Current is not { } item) return;
        // The appraisal result is an offset into the text lines starting at 384.
        Overlay.Say(Party.Text[384 + shop.Appraise(item.Instance)]);
    }

    /// <summary>Shows one text line as a message.</summary>
    private void Say(int line) => Overlay.Say(Party.Text[line]);

    private void Take() // takes (loot) or buys (shop) the item under the cursor
    {
        if (Pile.Current is not { } row) { Say(522); return; }    // nothing here
        Item item = row.Item;
        // Read before the trade, so it reflects the flag as it stood before this item arrived.
        bool firstPotion = item.Kind == ItemKind.Potion && _flags is not null && !_flags.IsSet(Party.Party.Inventory.Catalog.Rules.FirstPotionFlag);
        TradeResult result = Shop is { } shop ? shop.Buy(item.Id) : Loot!.Take(item.Id);
        switch (result)
        {
            case TradeResult.CantAfford: Say(523); return;
            case TradeResult.StackFull: Say(524); return;
            case TradeResult.InventoryFull: Say(525); return;
        }
        Party.Refresh();                                        // leads are derived from the inventory
        // FirstOrDefault on the tuple yields (null, 0) when no unworn stack of this item exists,
        // hence the null check before pointing.
        var (lead, index) = Party.Inventory.Rows.Select((r, i) => (r, i)).FirstOrDefault(e => !e.r.Wearer.HasValue && e.r.Item.Id == item.Id);
        if (lead is not null) Party.Inventory.Point(index);     // follow the stack you just added to
        Pile.Replace(PileRows());
        if (firstPotion) Overlay.ShowHelp(Party.Text[521]);
        // Keeps the rule ShowPile enforces: the pile is only active while it has rows.
        if (Pile.Rows.Count == 0) OnPile = false;
    }

    private void Ask() // quantity popup for selling (shop) or dropping (loot)
    {
        if (Party.Inventory.Current is not { } owned) { Say(522); return; }
        bool selling = Shop is not null;
        int price = Shop?.SellPrice(owned.Instance) ?? 0;
        // Sales worth 1 or less are refused, as are items the loot window won't take back.
        if (selling ? price <= 1 : !Loot!.Droppable(owned.Instance)) { Say(selling ? 526 : 527); return; }
        // Worn items can't be sold or dropped; the player has to take them off first.
        if (owned.Wearer is not null) { Say(selling ? 528 : 529); return; }

        int held = Party.Party.Inventory.Count(owned.Item.Id);
        MenuText text = Party.Text;
        // Quantity 0 is the cancel row; Trade treats it as doing nothing.
        var options = new List<BarterOption> { new(text[selling ? 473 : 474], 0) };
        if (held == 1) options.Add(new(text[selling ? 475 : 476], 1));
        else options.AddRange(Shop.Quantities(held).Select(q => new BarterOption(q == held ? text[selling ? 479 : 480] : text.Format(selling ? 477 : 478, q), q)));
        string question = selling ? text.Format(471, price, owned.Item.Name) : text.Format(472, owned.Item.Name);
        Confirm = new BarterConfirm(question, new MenuList<BarterOption>(options, int.MaxValue), owned.Item.Id, price);
        Overlay.ResetPulse();
    }

    private void Trade(BarterConfirm confirm)
    {
        // Cleared first, so the popup closes whether the choice trades or cancels.
        Confirm = null;
        if (confirm.Options.Current is not { Quantity: > 0 } choice) return;    // "cancel" exists for this
        if (Shop is { } shop) shop.Sell(confirm.Item, choice.Quantity);
        else Loot!.Drop(confirm.Item, choice.Quantity);
        Party.Refresh();
        Pile.Replace(PileRows());
    }

    private IReadOnlyList<InventoryRow> PileRows() => Shop switch
    {
        null => PartyMenuRows.Pile(Loot!.Loot),
        { } shop => [.. PartyMenuRows.Pile(shop.Stock).Select(r => r with { Quantity = 0 })],
    };

    private void Leave(MenuChoice choice)
    {
        Overlay.CloseChoice();
        // Only the first choice leaves; any other answer just closes the question.
        if (choice.Choices.Cursor == 0) Closed = true;          // Yes
    }
}
