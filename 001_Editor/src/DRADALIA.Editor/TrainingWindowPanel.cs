using DRADALIA.Core.Characters;
using DRADALIA.Core.Rng;
using DRADALIA.Core.Ui;
using DRADALIA.Plugins;

namespace DRADALIA.Editor;

/// <summary>
/// The training window over the editor's game, new or loaded: what the party
/// trains stays in the game.
/// </summary>
public partial class TrainingWindowPanel : MenuWindowPanel
{
    private readonly TrainingMenu _training;

    /// <summary>A panel for the game's party, trained by the given trainer.</summary>
    public TrainingWindowPanel(PluginSet plugins, EditorGame game, Trainer trainer)
        : this(plugins, game, TrainingMenu.For(plugins, game.Game.Party, trainer, game.Game.Flags, game.Game.Random.World)) { }

    /// <summary>The panel over a training menu already made.</summary>
    private TrainingWindowPanel(PluginSet plugins, EditorGame game, TrainingMenu training) : base(plugins, training)
    {
        // The public constructor builds this menu once from the game's party, flags and world
        // random, so training changes that game. It is kept here so Back acts on the same menu the
        // base panel drives.
        _training = training;
        Describe("The training window against " + (game.IsNewGame ? "a new game" : game.Name) + ": what's trained stays in the game. "
            + "The stick's up and down move the trainer's cursor, which the member's list follows; its left and right change both "
            + "between skills and spells; C-left and C-right change the member. A asks to train the row, B leaves.");

        AddButton("◀ ▶", "The stick left or right: skills or spells.", () => Press(MenuAction.Left));
        AddButton("▲", "The stick up.", () => Press(MenuAction.Up));
        AddButton("▼", "The stick down.", () => Press(MenuAction.Down));
        AddButton("C-left", "The next member.", () => Press(MenuAction.MemberLeft));
        AddButton("C-right", "The member before.", () => Press(MenuAction.MemberRight));
        AddButton("A", "Ask to train the trainer's row, choose Yes or No, or close a message.", () => Press(MenuAction.Accept));
        AddButton("B", "Close a message, or leave.", Back);
        AddDetails("Show what C-down shows for the trainer's row, as it does while held.");
        // The named presses run the same actions as the buttons. "details" toggles the C-down view
        // instead of sending a menu action.
        Presses(("a", () => Press(MenuAction.Accept)), ("b", Back),
            ("up", () => Press(MenuAction.Up)), ("down", () => Press(MenuAction.Down)), ("left", () => Press(MenuAction.Left)), ("right", () => Press(MenuAction.Right)),
            ("cleft", () => Press(MenuAction.MemberLeft)), ("cright", () => Press(MenuAction.MemberRight)), ("details", ToggleDetails));
        Finish("with room, the trainer's list goes right of the member's.", closes: true);
    }

    /// <summary>
    /// B steps back in the menu (<see cref="TrainingMenu.Back"/>); when there's
    /// nothing left to step back from, the window closes.
    /// </summary>
    private void Back()
    {
        // TrainingMenu.Back returns false when there was nothing left to step back from. Only then
        // does the window leave.
        if (!_training.Back()) Leave("The window closed. In the game, the menu closes and trek goes on.");
    }
}
