namespace DRADALIA.Core.Controls;

/// <summary>The single place a game mode becomes the situation it is played in.</summary>
public static class Situations
{
    /// <summary>
    /// The situation <paramref name="mode"/> is being played in. Any mode not listed is treated
    /// as dialogue.
    /// </summary>
    public static Situation Of(GameMode mode) => mode switch
    {
        GameMode.Trek => Situation.Trek,
        GameMode.Menu or GameMode.Title => Situation.Menus,
        GameMode.Combat => Situation.Combat | Situation.Aiming,
        _ => Situation.Talking,
    };
}
