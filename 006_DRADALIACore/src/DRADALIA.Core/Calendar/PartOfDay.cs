/*
 * Names the five parts of the day in order, with Morning at zero and Night at four.
 */
namespace DRADALIA.Core.Calendar;

public enum PartOfDay
{
    Morning,
    Midday,
    Afternoon,
    Evening,
    Night,
}
