namespace DRADALIA.Core.Ui;


/// <summary>
/// The window of one craft-time task: its title, and its rows laid out in a
/// list box whose lines are taller for the tasks that list members.
/// </summary>
public sealed class CraftingMenu(CraftingTask task, string title,
    IReadOnlyList<CraftingRow> rows, int user, int? target = null,
    PopupFade? fade = null)
{
    public const int TitleCentre = 93;
    public const int TitleTop = 70;
    public const int ListLeft = 23;
    public const int ListRight = 163;
    public const int TextRow = 11;
    public const int MemberRow = 28;

    /// <summary>Which task the menu is for.</summary>
    public CraftingTask Task { get; } = task;

    /// <summary>The window's title.</summary>
    public string Title { get; } = title;
    public ListLayout Layout { get; } = LayoutOf(task);
    public MenuList<CraftingRow> Rows { get; } = LayoutOf(task).List(rows);

    /// <summary>The character the window is for.</summary>
    public int User { get; } = user;

    /// <summary>The character the window lets you pick for.</summary>
    public int? Target { get; } = target;
    public bool ListsMembers => ListsMembersOf(Task);

    public PopupFade Fade { get; } = fade ?? new PopupFade();

    private static bool ListsMembersOf(CraftingTask task) =>
        task == CraftingTask.LayOnHands || task == CraftingTask.HealWithHerbs || task == CraftingTask.Restore;

    /// <summary>The list box, a little taller for the normal task, with member-sized or text-sized lines.</summary>
    private static ListLayout LayoutOf(CraftingTask task)
    {
        const int top = 81;
        ScreenRect box = new(ListLeft, top,
            ListRight, top + (task == CraftingTask.Alchemy ? 122 : 117));
        return new ListLayout(box, ListsMembersOf(task) ? MemberRow : TextRow);
    }
}
