/*
 * Four battle sources; Wanderer is the zero default and Script is last.
 */
namespace DRADALIA.Core.Combat;

public enum BattleSource
{
    Wanderer,
    MonsterParty,
    Camp,
    Script,
}
