namespace DRADALIA.Core.Ui;

/// <summary>
/// The four menu directions, and how each one moves.
/// </summary>
public static class MenuActions
{
    public static readonly MenuAction[] Directions =
    [
        MenuAction.Up,
        MenuAction.Down,
        MenuAction.Left,
        MenuAction.Right,
    ];

    public static bool IsDirection(this MenuAction action) => action is
        MenuAction.Up or MenuAction.Down or MenuAction.Left or MenuAction.Right;

    public static int Vertical(this MenuAction action) => action switch
    {
        MenuAction.Up => -1,
        MenuAction.Down => 1,
        // Any other action does not move vertically.
        _ => 0,
    };

    public static int Horizontal(this MenuAction action) => action switch
    {
        MenuAction.Left => -1,
        MenuAction.Right => 1,
        _ => 0,
    };
}
