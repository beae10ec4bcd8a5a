/*
 * Plans up to two reminder briefs for one day. Plans keeps only that date's events, and Cluster
 * splits them into runs wherever a gap is longer than the tolerance. The first run becomes a
 * Morning brief if it starts before noon, and the first run starting at or after noon becomes a
 * Noon brief; each is triggered a clamped number of minutes early. DailyBriefPlan formats a plan's
 * events into title, body and summary text and a date|kind mark.
 */
using System.Globalization;

namespace UniversitySchedule.Core;

public static class DailyBriefMath
{
    public const int AdvanceMin = 15;
    public const int AdvanceMax = 120;
    public const int AdvanceDefault = 60;
    public const int GapMin = 0;
    public const int GapMax = 240;
    public const int GapDefault = 30;
    public const int CatchupMinutes = 30;
    public const int MaxLines = 6;
    public const int MaxSummaryCourses = 3;
    private static readonly TimeOnly NoonBoundary = new(12, 0);

    /// <summary>
    /// Sorts by time of day, so callers pass a single date's events, as Plans does. A new run
    /// starts when the gap from the current run's last end to the next start exceeds the tolerance.
    /// With tolerance 30, classes at 08:00-08:45 and 08:55-09:40 share a run, and one at 14:00
    /// starts another.
    /// </summary>
    public static List<List<ClassEvent>> Cluster(IEnumerable<ClassEvent> events, int gapToleranceMinutes)
    {
        var tol = Math.Max(0, gapToleranceMinutes);
        var ordered = events.OrderBy(e => e.StartTime).ThenBy(e => e.SlotStartIndex).ToList();
        var runs = new List<List<ClassEvent>>();
        var cur = new List<ClassEvent>();
        foreach (var e in ordered)
        {
            if (cur.Count > 0)
            {
                var gap = (e.StartDateTime - cur[^1].EndDateTime).TotalMinutes;
                if (gap > tol)
                {
                    runs.Add(cur);
                    cur = [];
                }
            }
            cur.Add(e);
        }
        if (cur.Count > 0) runs.Add(cur);
        return runs;
    }

    public static List<DailyBriefPlan> Plans(IEnumerable<ClassEvent> allEvents, ReminderSettings reminder, DateOnly date)
    {
        var day = allEvents.Where(e => e.Date == date).ToList();
        if (day.Count == 0) return [];

        var runs = Cluster(day, reminder.BriefGapMinutes);
        if (runs.Count == 0) return [];

        // Advance is clamped to 15..120 minutes. With runs starting at 08:00 and 14:00 and an
        // advance of 60, the triggers land at 07:00 and 13:00.
        var advance = Math.Clamp(reminder.BriefAdvanceMinutes, AdvanceMin, AdvanceMax);
        var firstRun = runs[0];
        var firstIsNoon = firstRun[0].StartTime >= NoonBoundary;

        var plans = new List<DailyBriefPlan>(2);
        if (!firstIsNoon)
            plans.Add(new DailyBriefPlan
            {
                Kind = BriefKind.Morning,
                Date = date,
                TriggerAt = firstRun[0].StartDateTime.AddMinutes(-advance),
                Events = firstRun,
            });

        // Later runs that still start before noon are skipped. If no run starts at or after noon,
        // only the Morning plan is returned.
        var noonRun = firstIsNoon
            ? firstRun
            : runs.Skip(1).FirstOrDefault(c => c[0].StartTime >= NoonBoundary);

        if (noonRun != null)
            plans.Add(new DailyBriefPlan
            {
                Kind = BriefKind.Noon,
                Date = date,
                TriggerAt = noonRun[0].StartDateTime.AddMinutes(-advance),
                Events = noonRun,
            });

        return plans;
    }

    public static List<DailyBriefPlan> PlansFor(AppData data, ReminderSettings reminder, DateOnly date, DateTime now)
        => Plans(ReminderMath.UpcomingClassEvents(data, now, horizonDays: 8), reminder, date);
}

public sealed class DailyBriefPlan
{
    public BriefKind Kind { get; init; }
    public DateOnly Date { get; init; }
    public DateTime TriggerAt { get; init; }
    public List<ClassEvent> Events { get; init; } = [];

    public string Title => $"接下来 {Events.Count} 节课";

    /// <summary>
    /// Uses invariant yyyy-MM-dd plus the kind name, such as ...|Noon, so the key does not vary
    /// with locale.
    /// </summary>
    public string Mark => $"{Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}|{Kind}";

    public string BodyText
    {
        get
        {
            if (Events.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            var first = Events[0];
            var last = Events[^1];
            sb.Append("共 ").Append(Events.Count).Append(" 节 · ")
                .Append(first.StartText).Append('~').Append(last.EndText);

            foreach (var e in Events.Take(DailyBriefMath.MaxLines))
            {
                sb.Append('\n');
                sb.Append(e.StartText).Append('-').Append(e.EndText).Append(" 《").Append(e.Course.Name).Append('》').Append(e.CompactSlotLabel);
                if (!string.IsNullOrWhiteSpace(e.Course.Room)) sb.Append(" · ").Append(e.Course.Room);
            }
            // With eight events, six lines are listed and this adds a count of the remaining two.
            if (Events.Count > DailyBriefMath.MaxLines) sb.Append("\n…还有 ").Append(Events.Count - DailyBriefMath.MaxLines).Append(" 节");
            return sb.ToString();
        }
    }

    public string SummaryText
    {
        get
        {
            var distinct = Events.Select(e => e.Course.Name).Distinct(StringComparer.Ordinal).ToList();
            var shown = string.Join("、", distinct.Take(DailyBriefMath.MaxSummaryCourses).Select(n => "《" + n + "》"));
            // With five distinct course names, three are shown, followed by the total of five. No
            // events yields an empty string.
            return distinct.Count <= DailyBriefMath.MaxSummaryCourses ? shown : $"{shown} 等 {distinct.Count} 门";
        }
    }
}
