using System.IO;
using DRADALIA.Core.Calendar;
using DRADALIA.Plugins;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Core.Flags;

/// <summary>
/// The flag bits the state flags record names, with the setters that write them.
/// <para>
/// The time of day, the day of the week, the week and the season, the day of the
/// season, the phase of the Moon, the rain and the terrain are all flags of the network
/// rather than separate state, so that a formula or a script's condition can read them.
/// None of them may be a derived flag.
/// </para>
/// </summary>
public sealed class StateFlags
{
    private readonly int[] _moonPhase;
    private readonly int[] _timeOfDay;
    private readonly int[] _dayOfSeason;
    private readonly int[] _season;
    private readonly int[] _dayOfWeek;
    private readonly int[] _week;
    private readonly int[] _rain;
    private readonly int[] _terrain;

    /// <summary>
    /// Throws InvalidDataException if any of the record's lists names a derived flag. Each handle
    /// array keeps its list's order.
    /// </summary>
    public StateFlags(FlagNetwork flags, StateFlagsRecord record)
    {
        Flags = flags;
        _moonPhase = Handles(Flags, record.MoonPhase);
        _timeOfDay = Handles(Flags, record.TimeOfDay);
        _dayOfSeason = Handles(Flags, record.DayOfSeason);
        _season = Handles(Flags, record.Season);
        _dayOfWeek = Handles(Flags, record.DayOfWeek);
        _week = Handles(Flags, record.Week);
        _rain = Handles(Flags, record.Rain);
        _terrain = Handles(Flags, record.Terrain);
    }

    /// <summary>The underlying flag network.</summary>
    public FlagNetwork Flags { get; }

    /// <summary>Sets the time of day, the calendar and the phase of the Moon from a date and time.</summary>
    public void SetTime(CalendarDate date, PartOfDay partOfDay, int moonPhase)
    {
        Flags.SetBits(_timeOfDay, (int)partOfDay);
        Flags.SetBits(_dayOfWeek, date.DayOfWeek);
        Flags.SetBits(_week, date.Week);
        Flags.SetBits(_season, date.Season);
        Flags.SetBits(_moonPhase, moonPhase);
        // The day of the season counts whole weeks of seven days plus the day of the week; week 2,
        // day 3 gives 17.
        Flags.SetBits(_dayOfSeason, (date.Week * 7) + date.DayOfWeek);
    }

    /// <summary>Sets the light, the day and the phase of the Moon from a game clock.</summary>
    public void SetTime(GameClock clock)
    {
        CalendarDate date = clock.Date;
        // The part of the day comes from the clock's date, and the phase of the Moon from its
        // time.
        SetTime(date, date.PartOfDay, GameClock.MoonPhase(clock.Time).Phase);
    }

    /// <summary>Sets the precipitation the <see cref="Plugins.Records.StateFlagsRecord.Rain"/> flags name.</summary>
    public void SetRain(int precipitation) => Flags.SetBits(_rain, precipitation);

    /// <summary>Sets the terrain the <see cref="Plugins.Records.StateFlagsRecord.Terrain"/> flags name.</summary>
    public void SetTerrain(int terrain) => Flags.SetBits(_terrain, terrain);

    private static int[] Handles(FlagNetwork flags, IReadOnlyList<RecordId> ids)
    {
        int[] handles = [.. ids.Select(flags.Handle)];
        // One derived flag among the ids fails the whole list, so the setters never write a
        // derived flag's bits.
        if (handles.Any(flags.IsDerived))
        {
            throw new InvalidDataException(
                "The state flags name a derived flag among " + string.Join(", ", ids) + ".");
        }
        return handles;
    }
}
