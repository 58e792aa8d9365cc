using System.Numerics;

namespace DRADALIA.Core.Combat;

/// <summary>
/// Something <see cref="Battle"/> did that the host must act on (combat.md §12/§13/§19). The battle owns
/// no entities and draws nothing, so it answers its round tick with the list of things it did instead of
/// calling anything the host wired to it later: the host validates against the simulation as it arrives,
/// the round tick's order is already a function, and the player's camera lines up before the poll replies.
/// The stage is the battle's value at drain time, and the orientations ride along as wire-serialisable
/// radians (Combatant's own exports' convention; the camera takes them at its edge).
/// </summary>
public abstract record CombatCue;

/// <summary>
/// A combatant ready to play, or play out its own eliminating attack, whose stand the host puts into
/// existence (at the stage's <see cref="Combatant.Position"/> and <see cref="Combatant.Orientation"/>,
/// radians of heading) with the combatant as the entity's data. The stage's one injection — a host
/// whose entities already exist never sees one (CHASE.md's adoption rule).
/// </summary>
public sealed record CombatantJoined(Combatant Combatant) : CombatCue;

/// <summary>
/// The host plays the exporter animation the request names on the combatant's body.
/// </summary>
public sealed record CombatantAnimated(Combatant Combatant, int Request) : CombatCue;

/// <summary>
/// KO: the host starts the exporter's falling-back animation on the body.
/// </summary>
public sealed record CombatantDied(Combatant Combatant) : CombatCue;

/// <summary>
/// The round left the combatant (COMBAT.md §13): defeat hollows its mind with the falling-back death
/// and cools its board arrow, free walks on into nothing, flight cools the arrow so the body can walk
/// back on its own.
/// </summary>
public sealed record CombatantGone(Combatant Combatant, bool Fled) : CombatCue;

/// <summary>
/// A damage number leapt up (its own drop animation); the marker drops it to its resting place where
/// the rest crosses the marker's <see cref="Combatant.NumberRest"/> flash level (a live band's own
/// reading of the stage, which applies too).
/// </summary>
public sealed record NumberShown(CombatNumber Number) : CombatCue;

/// <summary>
/// The leaping number (a stale one's only cue — a resting one simply stops being in the snapshot).
/// </summary>
public sealed record NumberGone(CombatNumber Number) : CombatCue;

/// <summary>
/// A swung object flies (COMBAT.md §19): the host puts a live, freed, untargeted entity into it at
/// the flight's launch frame and steers it every fixed step while it rides.
/// </summary>
public sealed record MissileLaunched(MissileFlight Flight) : CombatCue;

/// <summary>
/// The rider landed (its stand ticks already elapsed): the host lets the entity fall into the arena's
/// floor. The tick's own round can put it back into a flight at once.
/// </summary>
public sealed record MissileLanded(MissileFlight Flight) : CombatCue;
