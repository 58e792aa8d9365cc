namespace DRADALIA.Core.Ui;

/// <summary>
/// The directions held down on the pad, the stick or the keys, for the menus that act
/// for as long as one is held (a volume slider, the world map's scrolling).
/// </summary>
public sealed class StickRepeat
{
    private readonly HashSet<MenuAction> _held = [];

    /// <summary>A direction went down; <paramref name="stick"/> when a pad sent it.</summary>
    public void Press(MenuAction direction, bool stick) => _held.Add(direction);

    public void Release(MenuAction direction) => _held.Remove(direction);

    public bool Held(MenuAction direction) => _held.Contains(direction);

    /// <summary>Forgets every direction, so one held into a menu does not act in it.</summary>
    public void Clear() => _held.Clear();
}
