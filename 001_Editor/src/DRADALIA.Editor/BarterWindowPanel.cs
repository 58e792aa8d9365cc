/*
 * Shows a BarterMenu as a window panel, for either a loot pile against the party or a shop's
 * stock. The constructor picks the help text and the A, B and C-up buttons by whether the menu has
 * a shop, then binds the same key presses for both kinds. The two factories build the menu against
 * the editor game's own party or shop, so trades change that game. Accept and Back forward to the
 * menu and leave the panel, with a closing message, once the menu reports it is done.
 */
namespace DRADALIA.Editor;

using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;

/// <summary>
/// Barter: a pile of items taken or dropped against the party, or a shop's
/// goods bought or sold. The stick's directions, A, B and C-up are buttons
/// here as well as key presses.
/// </summary>
public partial class BarterWindowPanel : MenuWindowPanel
{
    private readonly BarterMenu _barter;

    public BarterWindowPanel(PluginSet plugins, BarterMenu barter, string intro) : base(plugins, barter)
    {
        _barter = barter;
        // A menu with a shop counts as a shop window; any other is loot.
        bool shop = barter.Shop is not null;
        Describe(intro + " The stick's left and right reach the list on that side: the pile is always left of the party's, as in the original. "
            + (shop ? "A buys one or sells, C-up appraises the stock's price, B leaves." : "A takes or drops, B leaves."));
        AddButton("◀", "The stick left: the list on the left.", () => Press(MenuAction.Left));
        AddButton("▶", "The stick right: the list on the right.", () => Press(MenuAction.Right));
        AddButton("▲", "The stick up.", () => Press(MenuAction.Up));
        AddButton("▼", "The stick down.", () => Press(MenuAction.Down));
        if (shop)
        {
            AddButton("A", "Buy one of the stock's row, sell the party's, choose in a popup, or close a message.", Accept);
        }
        else
        {
            AddButton("A", "Take the pile's row, drop the party's, choose in a popup, or close a message.", Accept);
        }
        if (shop)
        {
            AddButton("B", "Close a message, or leave the shop.", Back);
        }
        else
        {
            AddButton("B", "Close a message, or leave the window, which asks first if items are left.", Back);
        }
        if (shop)
        {
            AddButton("C-up", "Appraise the stock's row: how the party judges its price.", () => Press(MenuAction.Appraise));
        }
        AddDetails("Show what C-down shows for the active row, as it does while held.");
        // The key bindings are the same for loot and shops, unlike the buttons above.
        Presses(("a", Accept), ("b", Back), ("cup", () => Press(MenuAction.Appraise)), ("up", () => Press(MenuAction.Up)),
            ("down", () => Press(MenuAction.Down)), ("left", () => Press(MenuAction.Left)), ("right", () => Press(MenuAction.Right)), ("details", ToggleDetails));
        Finish("with room, the pile goes right of the party's list.", true);
    }

    /// <summary>Loot against the editor's game party: the loot's gold is added
    /// to the party's at once, and what is taken or dropped stays in the
    /// game.</summary>
    public static BarterWindowPanel ForLoot(PluginSet plugins, EditorGame game, ItemPile loot, int gold, string what)
    {
        Party party = game.Game.Party;
        // The loot's gold is credited here, before the menu is built, so it is the party's whether
        // or not any item is taken.
        party.Gold += (uint)gold;
        BarterMenu barter = BarterMenu.ForLoot(plugins, party, loot, gold, game.Game.Flags, game.Game.Random.World);
        return new BarterWindowPanel(plugins, barter, what + ", in the loot window against "
            + Against(game) + ": its gold is the party's already, and what's taken or dropped stays in the game.");
    }

    /// <summary>A shop against the editor's game: what is bought or sold stays
    /// in the game.</summary>
    public static BarterWindowPanel ForShop(PluginSet plugins, EditorGame game, Shop shop)
    {
        BarterMenu barter = BarterMenu.ForShop(plugins, shop, game.Game.Random.World);
        return new BarterWindowPanel(plugins, barter, "The shop's window against "
            + Against(game) + ": what's bought or sold stays in the game.");
    }

    /// <summary>
    /// The description names the game, or says "a new game" when the editor game is new.
    /// </summary>
    private static string Against(EditorGame game) => game.IsNewGame ? "a new game" : game.Name;

    private void Accept()
    {
        Press(MenuAction.Accept);
        // Accepting can close the barter; the panel then leaves instead of staying on an empty
        // menu.
        if (_barter.Closed)
        {
            Leave(Closed("The party left the rest."));
        }
    }

    private void Back()
    {
        // When the menu's Back returns false, the press was not taken inside the menu, so the
        // whole window leaves.
        if (!_barter.Back())
        {
            Leave(Closed("The window closed."));
        }
    }

    private string Closed(string how)
    {
        // The closing message ends with how to get another window: loot is rolled again, and a
        // shop is opened again.
        return how + " In the game, the menu closes and trek goes on. " + (_barter.Shop is null
            ? "Roll again for another." : "Open the shop again for another.");
    }
}
