using DRADALIA.Plugins;

namespace DRADALIA.Core.Combat;

/// <summary>A spell's animation starts playing.</summary>
public sealed record SpellVisualStarted(SpellFxVisual Visual) : CombatCue;

/// <summary>A spell's animation has finished.</summary>
public sealed record SpellVisualEnded(SpellFxVisual Visual) : CombatCue;

/// <summary>One line of the combat log window; <c>Text</c> is what the window now shows.</summary>
public sealed record LogLine(string Text) : CombatCue;

/// <summary>The battle was paused, with the menu's state at that moment.</summary>
public sealed record BattlePaused(bool PartyTab, bool CanFlee) : CombatCue;

/// <summary>The battle is over, with its final outcome.</summary>
public sealed record BattleEnded(BattleOutcome Outcome) : CombatCue;
