/*
 * Converts between calendar dates and semester week numbers counted from a configured start date,
 * which falls back to today when missing or not in yyyy-MM-dd form, and builds day, date, week and
 * semester-range labels. Each week method re-parses the start date, so config changes apply on the
 * next call.
 */
using System.Globalization;

namespace UniversitySchedule.Core;

public static class WeekMath
{
    /// <summary>
    /// Index 0 is empty so day numbers 1 to 7 index directly.
    /// </summary>
    private static readonly string[] DayNames = { "", "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

    public static bool TryParseDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    public static DateOnly ParseStart(ScheduleConfig config) =>
        TryParseDate(config.StartDate, out var date) ? date : DateOnly.FromDateTime(DateTime.Today);

    public static int WeekOfDate(ScheduleConfig config, DateOnly date)
    {
        var diff = date.DayNumber - ParseStart(config).DayNumber;
        // Dates before the start give week 0; a diff of 13 days gives 13 / 7 + 1 = 2.
        return diff < 0 ? 0 : diff / 7 + 1;
    }

    public static int CurrentWeek(ScheduleConfig config) =>
        Math.Clamp(WeekOfDate(config, DateOnly.FromDateTime(DateTime.Today)), 1, config.TotalWeeks);

    public static DateOnly[] DatesOfWeek(ScheduleConfig config, int week)
    {
        // The start date is treated as the first day of week 1.
        var monday = ParseStart(config).AddDays((week - 1) * 7);
        var result = new DateOnly[7];
        for (int d = 0; d < 7; d++) result[d] = monday.AddDays(d);
        return result;
    }

    public static bool IsToday(ScheduleConfig config, int week, int dayIndex)
    {
        if (week != CurrentWeek(config)) return false;
        return DatesOfWeek(config, week)[dayIndex] == DateOnly.FromDateTime(DateTime.Today);
    }

    public static string DayName(int day) => day is >= 1 and <= 7
        ? DayNames[day]
        : "";

    public static string MonthDay(DateOnly date) => $"{date.Month}/{date.Day}";
    public static string WeekLabel(int week) => $"第 {week} 周";
    /// <summary>
    /// DayOfWeek puts Sunday at 0, so it is mapped to 7.
    /// </summary>
    public static string DateLabel(DateOnly date) => $"{date.Month}月{date.Day}日 {DayName(date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek)}";

    public static string SemesterRange(ScheduleConfig config)
    {
        var start = ParseStart(config);
        // The end is inclusive: 16 weeks ends 111 days after the start.
        var end = start.AddDays(config.TotalWeeks * 7 - 1);
        return $"{start:yyyy.M.d} – {end:yyyy.M.d}";
    }
}

public enum BriefKind { Morning, Noon }
