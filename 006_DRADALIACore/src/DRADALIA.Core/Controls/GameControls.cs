using DRADALIA.Core.Ui;

namespace DRADALIA.Core.Controls;

/// <summary>
/// Every control an action is reachable by. Each identifier names what the control is for and
/// where it is used, not which physical input it happens to be bound to.
/// </summary>
/// <remarks>
/// These identifiers are public vocabulary: bindings are keyed by them, so renaming one is a
/// breaking change.
/// </remarks>
public static class GameControls
{
    /// <summary>The replaceable movement sources: arrows, WASD, either stick and the d-pad.</summary>
    private static readonly string[] Walkable = ["Source:WASD", "Source:Arrows", "Source:LeftStick", "Source:RightStick", "Source:DPad"];

    /// <summary>Every replaceable source plus the mouse, which only ever steers the camera.</summary>
    private static readonly string[] Lookable = [.. Walkable, "Source:Mouse"];

    public const string Move = "move";
    public const string Camera = "camera";
    public const string CameraHold = "camera_hold";
    public const string CameraLeft = "camera_left";
    public const string CameraRight = "camera_right";
    public const string Walk = "walk";
    public const string Sneak = "sneak";
    public const string Use = "use";
    public const string Portraits = "portraits";
    public const string Pause = "pause";
    public const string MenuCursor = "menu_cursor";
    public const string MenuAccept = "menu_accept";
    public const string MenuBack = "menu_back";
    public const string MenuClose = "menu_close";
    public const string MenuDetails = "menu_details";
    public const string MenuAppraise = "menu_appraise";
    public const string MenuMemberLeft = "menu_member_left";
    public const string MenuMemberRight = "menu_member_right";
    public const string MenuTabPrevious = "menu_tab_previous";
    public const string MenuTabNext = "menu_tab_next";
    public const string BattleTarget = "battle_target";
    public const string BattleAttack = "battle_attack";
    public const string BattleCancel = "battle_cancel";
    public const string BattleSkip = "battle_skip";
    public const string BattleSpells = "battle_spells";
    public const string BattleItems = "battle_items";
    public const string BattleRangedLeft = "battle_ranged_left";
    public const string BattleRangedRight = "battle_ranged_right";
    public const string BattlePause = "battle_pause";

    /// <summary>Every control alive while you are crossing ground or fighting on it.</summary>
    private const Situation Walking = Situation.Trek | Situation.Combat;

    /// <summary>Every control alive while you are aiming or striking.</summary>
    private const Situation Battle = Situation.Combat | Situation.Aiming;

    /// <summary>Menus and dialogue, which share their bindings.</summary>
    private const Situation MenusAndTalking = Situation.Menus | Situation.Talking;

    /// <summary>Every control, in the order the remap screen and its help text speak of them.</summary>
    public static readonly IReadOnlyList<GameControl> All =
    [
        // ----------------------------------------------------------------------------------------
        // Crossing ground and looking around.
        // ----------------------------------------------------------------------------------------
        Sources(Move, "Move", Situation.Trek, Walking | Situation.Aiming,
            ["Source:WASD", "Source:Arrows"], ["Source:LeftStick"], Walkable),
        Sources(Camera, "Camera", Situation.Trek, Walking,
            [], ["Source:LeftStick", "Source:RightStick"], Lookable),
        Button(CameraHold, "Camera Hold", Situation.Trek, Walking,
            press: null, ["Mouse:Right"], ["Joy:RB"]),
        Button(CameraLeft, "Camera Left", Situation.Trek, Walking,
            press: null, ["Key:Q"], []),
        Button(CameraRight, "Camera Right", Situation.Trek, Walking,
            press: null, ["Key:E"], []),
        Button(Walk, "Walk", Situation.Trek, Walking,
            press: null, ["Key:Shift"], []),
        Button(Sneak, "Sneak", Situation.Trek, Situation.Trek,
            press: null, ["Key:Ctrl"], ["Axis:LeftTrigger+"]),
        Button(Use, "Use", Situation.Trek, Situation.Trek,
            MenuAction.Accept, ["Key:Space"], ["Joy:A"]),
        Button(Portraits, "Portraits", Situation.Trek, Situation.Trek,
            MenuAction.Back, ["Key:Backspace"], ["Joy:B"]),
        Button(Pause, "Menu", Situation.Trek, Situation.Trek,
            MenuAction.Start, ["Key:Enter", "Key:Escape"], ["Joy:Start"], essential: true),

        // ----------------------------------------------------------------------------------------
        // Menus and dialogue navigate the same cursor, so they have the same bindings.
        // ----------------------------------------------------------------------------------------
        Sources(MenuCursor, "Move Cursor", Situation.Menus, MenusAndTalking,
            ["Source:WASD", "Source:Arrows"], ["Source:LeftStick", "Source:DPad"], Walkable, essential: true),
        Button(MenuAccept, "Accept", Situation.Menus, MenusAndTalking,
            MenuAction.Accept, ["Key:Space"], ["Joy:A"], essential: true),
        Button(MenuBack, "Back", Situation.Menus, MenusAndTalking,
            MenuAction.Back, ["Key:Backspace"], ["Joy:B"], essential: true),
        Button(MenuClose, "Close Menu", Situation.Menus, MenusAndTalking,
            MenuAction.Start, ["Key:Enter", "Key:Escape"], ["Joy:Start"]),
        Button(MenuDetails, "Details", Situation.Menus, Situation.Menus,
            MenuAction.Details, ["Key:Tab"], ["Joy:Y"], release: MenuAction.DetailsRelease),
        Button(MenuAppraise, "Appraise", Situation.Menus, Situation.Menus,
            MenuAction.Appraise, ["Key:R"], ["Joy:X"], release: MenuAction.AppraiseRelease),
        Button(MenuMemberLeft, "Next Member", Situation.Menus, Situation.Menus,
            MenuAction.MemberLeft, ["Key:Q"], ["Joy:LB"]),
        Button(MenuMemberRight, "Previous Member", Situation.Menus, Situation.Menus,
            MenuAction.MemberRight, ["Key:E"], ["Joy:RB"]),
        Button(MenuTabPrevious, "Previous Tab", Situation.Menus, Situation.Menus,
            MenuAction.TabPrevious, ["Key:Z"], ["Axis:LeftTrigger+"]),
        Button(MenuTabNext, "Next Tab", Situation.Menus, Situation.Menus,
            MenuAction.TabNext, ["Key:X"], ["Axis:RightTrigger+"]),

        // ----------------------------------------------------------------------------------------
        // Battle: targeting, striking and the battle menus.
        // ----------------------------------------------------------------------------------------
        Sources(BattleTarget, "Target", Situation.Combat, Battle,
            ["Source:WASD", "Source:Arrows"], ["Source:LeftStick", "Source:DPad"], Walkable),
        Button(BattleAttack, "Attack", Situation.Combat, Battle,
            MenuAction.Accept, ["Key:Space"], ["Joy:A"]),
        Button(BattleCancel, "Cancel", Situation.Combat, Battle,
            MenuAction.Back, ["Key:Backspace"], ["Joy:B"]),
        Button(BattleSkip, "Skip Turn", Situation.Combat, Battle,
            MenuAction.TabPrevious, ["Key:Z"], ["Axis:LeftTrigger+"]),
        Button(BattleSpells, "Spell Menu", Situation.Combat, Situation.Combat,
            MenuAction.Details, ["Key:Tab"], ["Joy:Y"], release: MenuAction.DetailsRelease),
        Button(BattleItems, "Item Menu", Situation.Combat, Situation.Combat,
            MenuAction.Appraise, ["Key:R"], ["Joy:X"], release: MenuAction.AppraiseRelease),
        Button(BattleRangedLeft, "Ranged Left", Situation.Combat, Situation.Aiming,
            MenuAction.MemberLeft, ["Key:Q"], ["Joy:LB"]),
        Button(BattleRangedRight, "Ranged Right", Situation.Combat, Situation.Aiming,
            MenuAction.MemberRight, ["Key:E"], ["Joy:RB"]),
        Button(BattlePause, "Pause", Situation.Combat, Situation.Combat,
            MenuAction.Start, ["Key:Enter", "Key:Escape"], ["Joy:Start"], essential: true),
    ];

    private static readonly Dictionary<string, GameControl> ById = All.ToDictionary(c => c.Id);

    /// <summary>The control with <paramref name="id"/>, or <c>null</c> if it is not one of them.</summary>
    public static GameControl? Find(string id) => ById.GetValueOrDefault(id);

    /// <summary>The control named by one of the constants above.</summary>
    public static GameControl Get(string id) => ById[id];

    /// <summary>Every control that can be alive in <paramref name="situation"/>.</summary>
    public static IEnumerable<GameControl> In(Situation situation) => All.Where(c => (c.LiveIn & situation) != 0);

    /// <summary>The heading a remap screen gives one situation's column of controls.</summary>
    public static string HeadingLabel(Situation situation) => situation switch
    {
        Situation.Trek => "Trek",
        Situation.Menus => "Menus",
        _ => "Combat",
    };

    private static GameControl Button(string id, string label, Situation heading, Situation live, MenuAction? press,
        string[] keyboard, string[] controller, MenuAction? release = null, bool essential = false)
        => new(id, label, heading, live, ControlKind.Button, press, release, essential, keyboard, controller, null);

    private static GameControl Sources(string id, string label, Situation heading, Situation live,
        string[] keyboard, string[] controller, string[] allowed, bool essential = false)
        => new(id, label, heading, live, ControlKind.Sources, null, null, essential, keyboard, controller, allowed);
}
