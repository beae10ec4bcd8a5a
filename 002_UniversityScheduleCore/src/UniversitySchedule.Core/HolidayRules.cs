/*
 * Maps calendar dates to holiday status. HolidayOn finds a holiday whose off range covers a date,
 * and MakeupOn finds a makeup entry dated on it. ColumnSourceDates combines the two to decide
 * whose courses each display column shows. Makeups are checked first, so a makeup day that falls
 * inside a holiday range still shows courses.
 */
using System.Linq;

namespace UniversitySchedule.Core;

public static class HolidayRules
{
    public static HolidayItem? HolidayOn(IEnumerable<HolidayItem> holidays, DateOnly date)
    {
        foreach (var h in holidays)
        {
            if (!SchoolDate.TryParse(h.OffStart, out var start)) continue;
            // A missing or unparsable end makes the holiday a single day, while a holiday with an
            // unparsable start is skipped entirely.
            var end = SchoolDate.TryParse(h.OffEnd, out var e) ? e : start;
            if (date >= start && date <= end) return h;
        }
        return null;
    }

    public static (HolidayItem Holiday, HolidayMakeup Makeup)? MakeupOn(IEnumerable<HolidayItem> holidays, DateOnly date)
    {
        foreach (var h in holidays)
        {
            foreach (var makeup in h.Makeups)
            {
                if (SchoolDate.TryParse(makeup.Date, out var d) && d == date) return (h, makeup);
            }
        }
        return null;
    }

    public static DateOnly?[] ColumnSourceDates(IReadOnlyList<DateOnly> dates, IEnumerable<HolidayItem> holidays)
    {
        // Materialised once because each date scans the holidays up to twice.
        var list = holidays as IReadOnlyList<HolidayItem> ?? holidays.ToList();
        // With no holidays, every column simply shows its own date.
        if (list.Count == 0) return dates.Select(d => (DateOnly?)d).ToArray();
        var sources = new DateOnly?[dates.Count];
        for (var i = 0; i < dates.Count; i++)
        {
            var date = dates[i];
            var makeup = MakeupOn(list, date);
            if (makeup != null)
            {
                // Makeup day displays the course rows of the missed day. Fall back
                // to the makeup date itself when source_date is absent or invalid.
                sources[i] = SchoolDate.TryParse(makeup.Value.Makeup.SourceDate, out var src) ? src : date;
                continue;
            }
            if (HolidayOn(list, date) != null)
            {
                // A null entry marks a column that shows no courses.
                sources[i] = null;
                continue;
            }
            sources[i] = date;
        }
        return sources;
    }
}
