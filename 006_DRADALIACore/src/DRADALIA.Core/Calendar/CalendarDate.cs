namespace DRADALIA.Core.Calendar;

/// <summary>A decoded game date: season, week of the season, day of the week and hour.</summary>
public readonly record struct CalendarDate(int Season, int Week, int DayOfWeek, int Hour)
{
    /// <summary>The part of day the hour falls in.</summary>
    public PartOfDay PartOfDay => Hour switch
    {
        < 6 => PartOfDay.Night,
        < 9 => PartOfDay.Morning,
        < 12 => PartOfDay.Midday,
        < 18 => PartOfDay.Afternoon,
        < 21 => PartOfDay.Evening,
        _ => PartOfDay.Night,
    };
}
