/*
 * Two values, with Battle as the zero default and EachCharacter as the other.
 */
namespace DRADALIA.Core.Combat;

public enum AuraTurns
{
    Battle,
    EachCharacter,
}
