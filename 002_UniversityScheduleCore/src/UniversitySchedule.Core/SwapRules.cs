/*
 * Resolves class swaps, where the courses of a source date's slots move to one or more target
 * dates, slots and rooms. The finders filter swaps by their parsed target or source dates.
 * SwappedInCourses and SwappedOutSlots report what arrives on a date and what leaves it.
 * SourceCoursesOnDate follows swap chains back to their origin. It then falls back to the holiday
 * column mapping and the weekly timetable to list courses.
 */
using System.Linq;

namespace UniversitySchedule.Core;

/// <summary>
/// One instance is produced per matching target, pairing the swap with its parsed source date and
/// that target's slots and room.
/// </summary>
public sealed record SwappedIn(SwapItem Swap, DateOnly SourceDate,
    IReadOnlyList<string> SourceSlots, IReadOnlyList<string> TargetSlots, string TargetRoom);

public static class SwapRules
{
    public static List<SwapItem> SwapsInto(IEnumerable<SwapItem> swaps, DateOnly date)
        => swaps.Where(s => s.Targets.Any(t => SchoolDate.TryParse(t.Date, out var d) && d == date)).ToList();

    public static List<SwapItem> SwapsOutOf(IEnumerable<SwapItem> swaps, DateOnly date)
        => swaps.Where(s => SchoolDate.TryParse(s.SourceDate, out var d) && d == date).ToList();

    public static List<SwapTarget> TargetsOn(SwapItem swap, DateOnly date)
        => swap.Targets.Where(t => SchoolDate.TryParse(t.Date, out var d) && d == date).ToList();

    public static List<SwappedIn> SwappedInCourses(IEnumerable<SwapItem> swaps, DateOnly date)
    {
        var allSwaps = swaps as IReadOnlyList<SwapItem> ?? swaps.ToList();
        var result = new List<SwappedIn>();
        if (allSwaps.Count == 0) return result;
        foreach (var swap in SwapsInto(allSwaps, date))
        {
            // A swap whose source date cannot be parsed has no origin and is dropped.
            if (!SchoolDate.TryParse(swap.SourceDate, out var source)) continue;
            foreach (var target in TargetsOn(swap, date))
                result.Add(new SwappedIn(swap, source, swap.SourceSlots, target.Slots, target.Room));
        }
        return result;
    }

    public static HashSet<string> SwappedOutSlots(IEnumerable<SwapItem> swaps, DateOnly date)
    {
        // Ordinal comparison, so slot names must match exactly, including case.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var swap in SwapsOutOf(swaps, date))
            foreach (var s in swap.SourceSlots) set.Add(s);
        return set;
    }

    /// <summary>Source slots swapped away on <paramref name="date"/>, ignoring one swap id.</summary>
    public static HashSet<string> SwappedOutSlotsExcept(IEnumerable<SwapItem> swaps, DateOnly date, string excludeId)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var swap in SwapsOutOf(swaps, date).Where(s => s.Id != excludeId))
            foreach (var s in swap.SourceSlots) set.Add(s);
        return set;
    }

    public static List<Course> SourceCoursesOnDate(
        DateOnly date,
        IReadOnlyList<Course> courses,
        ScheduleConfig config,
        IReadOnlyList<HolidayItem> holidays,
        IReadOnlyList<SwapItem> swaps,
        int depth = 0,
        HashSet<DateOnly>? visited = null)
    {
        visited ??= new HashSet<DateOnly>();
        // The depth cap and the shared visited set stop swap cycles. Because visited is shared
        // across branches, a date reached through two different swaps contributes its courses only
        // once.
        if (depth > 8 || !visited.Add(date)) return new List<Course>();
        var result = new List<Course>();

        foreach (var swap in SwapsInto(swaps, date))
        {
            if (TargetsOn(swap, date).Count == 0) continue;
            if (!SchoolDate.TryParse(swap.SourceDate, out var sourceDate)) continue;
            result.AddRange(SourceCoursesOnDate(sourceDate, courses, config, holidays, swaps, depth + 1, visited));
        }
        // If any swap brings courses in, they replace this date's regular timetable entirely.
        if (result.Count > 0) return result;

        // A holiday gives null, so no courses. A makeup day maps to the missed day's date.
        var columnSource = HolidayRules.ColumnSourceDates(new[] { date }, holidays)[0];
        if (!columnSource.HasValue) return new List<Course>();

        var week = WeekMath.WeekOfDate(config, columnSource.Value);
        // Weeks outside 1 to TotalWeeks have no courses.
        if (week < 1 || week > config.TotalWeeks) return new List<Course>();
        var dow = DayOfWeekNumber(columnSource.Value);
        // Courses with room "-" are excluded, and the week range check is inclusive at both ends.
        return courses.Where(c => c.Room != "-" && c.Day == dow && c.WeekStart <= week && week <= c.WeekEnd).ToList();
    }

    public static bool HasSourceCoursesOn(
        DateOnly date,
        IReadOnlyList<string> slotNames,
        IReadOnlyList<Course> courses,
        ScheduleConfig config,
        IReadOnlyList<HolidayItem> holidays,
        IReadOnlyList<SwapItem> swaps)
    {
        // A course's Slot field may hold several slots separated by '、'. One shared slot is enough
        // to match.
        var wanted = new HashSet<string>(slotNames.Select(x => x.Trim()), StringComparer.Ordinal);
        return SourceCoursesOnDate(date, courses, config, holidays, swaps).Any(c => c.Slot.Split('、', StringSplitOptions.TrimEntries).Any(wanted.Contains));
    }

    public static int DayOfWeekNumber(DateOnly date)
    {
        var raw = (int)date.DayOfWeek; // Sun=0
        // Sunday gives raw 0, and (0 + 6) % 7 + 1 = 7. Monday gives raw 1, and (1 + 6) % 7 + 1 =
        // 1.
        return ((raw + 6) % 7) + 1; // Mon=1..Sun=7
    }
}
