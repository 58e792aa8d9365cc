/*
 * Three camp outcomes: Refused at zero, then Ambushed and Camped.
 */
namespace DRADALIA.Core.Trek;

public enum CampOutcome
{
    Refused,
    Ambushed,
    Camped,
}
