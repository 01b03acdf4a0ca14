/*
 * Computes date windows around weekends from a given date, with no clock access except the
 * caller's argument. GetWeekendOf looks backward to the latest Saturday. GetLatestMeetingWindow
 * chooses by weekday, using GetNextOrSame to look forward. GetLatestMeetingDescription labels a
 * window with a basis chosen by weekday, and EachDate enumerates a range day by day.
 */
namespace JraVanRaceCardViewer.Services;

public static class RaceDateResolver
{
    public static (DateOnly From, DateOnly To) GetLastOneYear(DateOnly today)
    {
        return (today.AddYears(-1), today);
    }

    /// <summary>
    /// The most recent Saturday on or before today, through the following Sunday.
    /// </summary>
    public static (DateOnly From, DateOnly To) GetWeekendOf(DateOnly today)
    {
        // Adding 7 keeps the left operand of % non-negative, since C# % keeps the sign. Saturday
        // gives 0, Sunday (0-6+7)%7=1 and Friday (5-6+7)%7=6.
        var daysFromSaturday = ((int)today.DayOfWeek - (int)DayOfWeek.Saturday + 7) % 7;
        var saturday = today.AddDays(-daysFromSaturday);
        return (saturday, saturday.AddDays(1));
    }

    /// <summary>
    /// Latest JRA weekend that JV-Link is most likely to have distributed by today.
    /// </summary>
    public static (DateOnly From, DateOnly To) GetLatestMeetingWindow(DateOnly today)
    {
        // On a Saturday the delta is 0, so this is today; only the Monday–Friday arms and the
        // default use it.
        var nextSaturday = GetNextOrSame(today, DayOfWeek.Saturday);

        // Monday through Friday give the coming Saturday–Sunday; a Wednesday gives delta
        // (6-3+7)%7=3, so Saturday is three days ahead. A Saturday yields only the next day, and a
        // Sunday yields only itself.
        return today.DayOfWeek switch
        {
            DayOfWeek.Monday => (nextSaturday, nextSaturday.AddDays(1)),
            DayOfWeek.Tuesday => (nextSaturday, nextSaturday.AddDays(1)),
            DayOfWeek.Wednesday => (nextSaturday, nextSaturday.AddDays(1)),
            DayOfWeek.Thursday => (nextSaturday, nextSaturday.AddDays(1)),
            DayOfWeek.Friday => (nextSaturday, nextSaturday.AddDays(1)),
            DayOfWeek.Saturday => (today.AddDays(1), today.AddDays(1)),
            DayOfWeek.Sunday => (today, today),
            _ => (nextSaturday, nextSaturday.AddDays(1))
        };
    }

    public static string GetLatestMeetingDescription(DateOnly today, DateOnly from, DateOnly to)
    {
        // A single-day window is shown as one date rather than a range.
        var range = from == to
            ? $"{from:yyyy/MM/dd}"
            : $"{from:yyyy/MM/dd} - {to:yyyy/MM/dd}";

        // The label depends only on today's weekday, not on the from and to passed in.
        var basis = today.DayOfWeek switch
        {
            DayOfWeek.Thursday => "Thursday name-table",
            DayOfWeek.Friday => "Friday Saturday racecard and Sunday name-table",
            DayOfWeek.Saturday => "Saturday Sunday racecard",
            DayOfWeek.Sunday => "Sunday racecard",
            _ => "next weekend probe"
        };
        return $"{basis}: {range}";
    }

    public static bool IsLikelyJraWeekend(DateOnly date)
    {
        return date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
    }

    public static IEnumerable<DateOnly> EachDate(DateOnly from, DateOnly to)
    {
        // Both ends are inclusive. The loop is lazy, and it yields nothing when from is after to.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            yield return d;
        }
    }

    private static DateOnly GetNextOrSame(DateOnly date, DayOfWeek dayOfWeek)
    {
        // The delta is always 0 to 6, so the same day counts as the next one.
        var delta = ((int)dayOfWeek - (int)date.DayOfWeek + 7) % 7;
        return date.AddDays(delta);
    }
}
