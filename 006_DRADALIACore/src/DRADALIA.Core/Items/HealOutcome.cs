/*
 * Five heal outcomes, with Healed as the zero default.
 */
namespace DRADALIA.Core.Items;

public enum HealOutcome
{
    Healed,
    AlreadyWell,
    Failed,
    NoHerb,
    Barred,
}
