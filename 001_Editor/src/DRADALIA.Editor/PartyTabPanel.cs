using Godot;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Items;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;

namespace DRADALIA.Editor;

/// <summary>
/// A party's Party tab as a window, built on <see cref="MenuWindowPanel"/>. Hover a row or scroll to move the
/// cursor; A uses it; B closes a popup or the message.
/// </summary>
public partial class PartyTabPanel : MenuWindowPanel
{
    private readonly PartyMenu _menu;

    /// <summary>
    /// A game's party laid over the pause menu's Party tab, or a new one's where <paramref name="game"/> is left open.
    /// </summary>
    public PartyTabPanel(PluginCatalog catalog, EditorGame? game, CharacterRules rules, ItemCatalog items)
        : this(catalog, game, PartyMenu.From(catalog.Plugins, game?.Game.Party ?? EditorCharacters.CopyParty(catalog.Plugins, rules, null, items), 0, game?.Game.Random.World))
    {
    }

    private PartyTabPanel(PluginCatalog catalog, EditorGame? game, PartyMenu menu)
        : base(catalog.Plugins, menu)
    {
        _menu = menu;
        Describe((game is { IsNewGame: false } ? $"{game.Name}'s party" : "A new game's party")
            + " in the pause menu's Party tab. Hover a row or scroll to move the cursor, and A to use it: equip, take off, drink, read, or a skill's popup. Load a checkpoint or a save on a flag page to show its party.");

        AddButton("◀ Member", "C-left: the next member.", () => Press(MenuAction.MemberLeft));
        AddButton("Member ▶", "C-right: the member before.", () => Press(MenuAction.MemberRight));
        AddButton("◀ List", "The stick left: the next list.", () => Press(MenuAction.Left));
        AddButton("List ▶", "The stick right: the list before.", () => Press(MenuAction.Right));
        AddButton("A", "Use the cursor's row, choose in a popup, or close a message.", () => Press(MenuAction.Accept));
        AddButton("B", "Close the popup or the message.", () => _menu.Back());
        AddDetails("Show what C-down shows for the cursor's row, as it does while held.");

        Presses(("a", () => Press(MenuAction.Accept)), ("b", () => _menu.Back()), ("up", () => Press(MenuAction.Up)),
            ("down", () => Press(MenuAction.Down)), ("left", () => Press(MenuAction.Left)), ("right", () => Press(MenuAction.Right)),
            ("cleft", () => Press(MenuAction.MemberLeft)), ("cright", () => Press(MenuAction.MemberRight)),
            ("details", ToggleDetails));

        Finish("on a wider one the tab stays at the centre, or with room, opens out.", false);
    }

    /// <summary>
    /// Turns the tab to <paramref name="member"/>, shows <paramref name="list"/> with its <paramref name="row"/> under
    /// the cursor, and the details where <paramref name="details"/>; each left null stays as it is.
    /// </summary>
    public void Show(int? member, PartyList? list, int? row, bool? details)
    {
        if (member is { } at)
        {
            // Four members: four steps take a round, and leave the tab where it was if there is no such member.
            for (int step = 0; step < 4 && _menu.Member != at; step++)
            {
                _menu.ChangeMember(1);
            }
        }

        if (list is { } shown)
        {
            _menu.ShowList(shown);
        }

        if (row is { } pointed)
        {
            _menu.Point(pointed);
        }

        if (details is { } open)
        {
            DetailsBox.ButtonPressed = open;
        }
    }
}
