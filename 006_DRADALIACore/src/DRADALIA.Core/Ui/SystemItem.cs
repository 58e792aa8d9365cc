/*
 * Nine system menu items, from LoadGame at zero through Quit.
 */
namespace DRADALIA.Core.Ui;

public enum SystemItem
{
    LoadGame,
    SaveGame,
    Options,
    Theater,
    Credits,
    Help,
    Flee,
    NewGame,
    Quit,
}
