using DRADALIA.Core.Calendar;
using DRADALIA.Core.Characters;
using DRADALIA.Core.Combat;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Magic;

/// <summary>
/// What a character needs from its surroundings while effects land on it:
/// the other combatants, the part of the day and the weather.
/// </summary>
public interface IMagicHost
{
    /// <summary>
    /// Every combatant taking part.
    /// </summary>
    IEnumerable<Combatant> Combatants { get; }

    /// <summary>
    /// The part of the day currently holding.
    /// </summary>
    PartOfDay PartOfDay { get; }

    /// <summary>
    /// Holds the part of the day at <paramref name="partOfDay"/> until a spell lets go of it.
    /// </summary>
    void HoldPartOfDay(PartOfDay partOfDay);

    void ReleasePartOfDay();

    /// <summary>
    /// The current phase of the moon.
    /// </summary>
    int MoonPhase { get; }

    /// <summary>
    /// Holds the weather in the class at <paramref name="weatherClass"/> until a spell
    /// lets go of it.
    /// </summary>
    void HoldWeatherClass(int weatherClass);

    /// <summary>
    /// Lets go of the weather a spell holds.
    /// </summary>
    void ReleaseWeatherClass(bool held, int? atEnd);

    int TroubadourBonus { get; }

    bool ReservesLeft { get; }

    Combatant? CombatantOf(Character sheet);

    /// <summary>
    /// Removes a combatant from the encounter.
    /// </summary>
    bool Flee(Combatant combatant);

    /// <summary>
    /// Teleports the caster.
    /// </summary>
    bool Teleport(Combatant caster);

    bool TeleportBarred { get; }

    /// <summary>
    /// Tells the caster of the auras on the target.
    /// </summary>
    void SenseAura(Combatant target, int level);

    /// <summary>
    /// Tells the caster the phase of the sun or the moon.
    /// </summary>
    void RevealPhase(bool sun);

    void Log(string line);

    /// <summary>
    /// Whether healing is barred here.
    /// </summary>
    public bool HealingBarred { get => false; }

    /// <summary>
    /// An area burst striking a target with its damage, its stamina part and its corrode.
    /// </summary>
    /// <param name="corrode">A die expression; null strikes nothing.</param>
    public void Burst(Combatant target, RecordId source, int damage, bool stamina, Dice? corrode,
                      (int X, int Y)? centre) {}
}
