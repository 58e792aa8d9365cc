/*
 * Turns a battle's current state into menu state: the acting member, the battle's flask and weapon
 * callbacks, and a lookup of each member's queued flask.
 */
using System;
using System.Linq;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Core.Items;

namespace DRADALIA.Core.Ui;

public sealed record CombatPause(Character? Member, Action<Item>? HoldFlask, Action<bool>? WeaponChanged,
    Func<Character, Item?>? Held = null)
{
    public static CombatPause For(Battle battle)
    {
        Combatant? moving = battle.Current;
        // Member stays null when no combatant is moving or when the moving one has Controlled set
        // to true.
        return new(moving?.Controlled == false ? moving.Sheet : null,
            battle.HoldFlaskFromMenu, battle.WeaponChangedFromMenu,
            member => battle.Combatants.FirstOrDefault(c => c.Sheet == member && c.Action == CombatAction.Flask)?.Potion);
    }
}
