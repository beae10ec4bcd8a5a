/*
 * Represents one dated occurrence of a Course with concrete start and end times, plus helpers for
 * reminder timing and display text. The slot indices default to -1, which BackToBackWith treats as
 * an unknown position and never pairs.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace UniversitySchedule.Core;

/// <summary>
/// 某一周某一天具体的课程实例。
/// </summary>
public sealed class ClassEvent
{
    public Course? Course { get; set; }
    public DateOnly Date { get; set; }
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public string SlotLabel { get; set; } = "";
    public int SlotStartIndex { get; set; } = -1;
    public int SlotEndIndex { get; set; } = -1;

    [JsonIgnore]
    public bool IsRetake => Course?.IsRetake ?? false;

    public DateTime StartDateTime => Date.ToDateTime(StartTime);
    public DateTime EndDateTime => Date.ToDateTime(EndTime);
    /// <summary>
    /// Subtracts the lead time from the start: with 20 and a class at 08:00, the result is 07:40 on
    /// the same date.
    /// </summary>
    public DateTime TriggerAt(int advanceMinutes) => StartDateTime.AddMinutes(-advanceMinutes);

    public string StartText => StartTime.ToString("HH:mm", CultureInfo.InvariantCulture);
    public string EndText => EndTime.ToString("HH:mm", CultureInfo.InvariantCulture);
    public string TimeRangeText => $"{StartText}-{EndText}";

    /// <summary>紧凑节次标签：去掉「第」，并把「节-」合并为「-」</summary>
    public string CompactSlotLabel
    {
        get
        {
            // "第1-2节" becomes "1-2节". "第1节-第2节" becomes "1节-2节" after the first step, then "1-2节".
            var label = SlotLabel.Replace("第", "");
            return label.Contains("节") ? label.Replace("节-", "-") : label;
        }
    }

    /// <summary>今天 / 明天 / 周二 12/08</summary>
    public string DayLabel(DateOnly today)
    {
        // The difference in whole days, so only 0 and 1 get the words 今天 and 明天. Past dates and
        // later dates fall through to a weekday and date label.
        var day = Date.DayNumber - today.DayNumber;
        if (day == 0) return "今天";
        if (day == 1) return "明天";
        // DayOfWeek counts Sunday as 0, so Sunday is mapped to 7 to match the 1–7 numbering of
        // Course.Day.
        var dow = Date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)Date.DayOfWeek;
        return $"{WeekMath.DayName(dow)} {Date.Month:00}/{Date.Day:00}";
    }

    /// <summary>同一天相邻节次，且间隙在 0 到 60 分钟之间。</summary>
    public bool BackToBackWith(ClassEvent other)
    {
        if (other.Date != Date) return false;
        if (SlotStartIndex < 0 || other.SlotStartIndex < 0) return false;
        // The other event must begin at the slot right after this one ends; for example, this one
        // ends at index 1 and the other starts at index 2. The order matters, so
        // a.BackToBackWith(b) and b.BackToBackWith(a) can differ.
        if (other.SlotStartIndex != SlotEndIndex + 1) return false;
        var gap = other.StartDateTime - EndDateTime;
        return gap >= TimeSpan.Zero && gap <= TimeSpan.FromMinutes(ReminderMath.BackToBackMaxGapMinutes);
    }
}
