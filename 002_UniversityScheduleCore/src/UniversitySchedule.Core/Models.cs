/*
 * Defines the persisted schedule model. AppData gathers the term config, time slots, courses,
 * exams, holidays, swaps, account settings, reminder settings and app preferences. Course,
 * SlotItem, ExamItem, HolidayItem and SwapItem each create their own Id as a 32-character hex GUID
 * when constructed. Clone methods use MemberwiseClone, and HolidayItem, SwapTarget and SwapItem
 * also copy their lists so a clone can be edited without touching the original. AppData.Normalize
 * repairs null members and out-of-range values, and Defaults supplies the initial slot table, a
 * new AppData and an optional demo schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace UniversitySchedule.Core;

/// <summary>
/// 单节课。
/// </summary>
public sealed class Course
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. Each new instance gets a different Id
    /// unless a caller or a deserializer sets it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Teacher { get; set; } = "";
    public string Room { get; set; } = "";
    /// <summary>1=周一 … 7=周日</summary>
    public int Day { get; set; } = 1;
    /// <summary>
    /// Holds slot label text rather than a slot Id; Markdown import falls back to 第1-2节, the Name
    /// of the first default slot.
    /// </summary>
    public string Slot { get; set; } = "";
    public int WeekStart { get; set; } = 1;
    public int WeekEnd { get; set; } = 18;
    public string Type { get; set; } = "必修";
    public double Credit { get; set; } = 2;
    public string Exam { get; set; } = "考查";
    public string Unit { get; set; } = "";
    public string Color { get; set; } = "auto";
    public string ExamType { get; set; } = "";

    /// <summary>
    /// True when 重修 appears in either the name or the exam type. JsonIgnore keeps this computed
    /// value out of the serialized data.
    /// </summary>
    [JsonIgnore]
    public bool IsRetake => Name.Contains("重修") || ExamType.Contains("重修");

    /// <summary>
    /// A shallow copy is enough here because every member is a string or a value type.
    /// </summary>
    public Course Clone() => (Course)MemberwiseClone();
}

/// <summary>
/// 时间段。
/// </summary>
public sealed class SlotItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";

    /// <summary>
    /// Empty when StartTime is blank; otherwise, for example, "08:00-09:40". Display then gives
    /// "第1-2节  08:00-09:40", with two spaces, or just the name when there is no time.
    /// </summary>
    [JsonIgnore]
    public string TimeText => string.IsNullOrWhiteSpace(StartTime) ? "" : $"{StartTime}-{EndTime}";

    [JsonIgnore]
    public string Display => string.IsNullOrWhiteSpace(TimeText) ? Name : $"{Name}  {TimeText}";

    public SlotItem Clone() => (SlotItem)MemberwiseClone();
}

/// <summary>
/// 课表总体信息。
/// </summary>
public sealed class ScheduleConfig
{
    /// <summary>本学期教学周数上限。</summary>
    public const int TotalWeeksMax = 52;

    public int TotalWeeks { get; set; } = 18;
    public string StartDate { get; set; } = "2026-09-07";
    public string School { get; set; } = "示例大学";
    public string Major { get; set; } = "软件工程";

    /// <summary>
    /// Clamps TotalWeeks to 1..TotalWeeksMax, so 0 becomes 1 and 60 becomes 52. A StartDate that
    /// WeekMath cannot parse is replaced by the built-in default.
    /// </summary>
    public void Normalize()
    {
        if (TotalWeeks < 1) TotalWeeks = 1;
        if (TotalWeeks > TotalWeeksMax) TotalWeeks = TotalWeeksMax;
        if (!WeekMath.TryParseDate(StartDate, out _))
            StartDate = "2026-09-07";
    }

    public ScheduleConfig Clone() => (ScheduleConfig)MemberwiseClone();
}

/// <summary>
/// 考试安排。
/// </summary>
public sealed class ExamItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Course { get; set; } = "";
    public string Room { get; set; } = "";
    public string Time { get; set; } = "";

    public ExamItem Clone() => (ExamItem)MemberwiseClone();
}

/// <summary>
/// 假期调休补课。
/// </summary>
public sealed class HolidayMakeup
{
    public string Date { get; set; } = "";
    public string SourceDate { get; set; } = "";

    public HolidayMakeup Clone() => (HolidayMakeup)MemberwiseClone();
}

public sealed class HolidayItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string OffStart { get; set; } = "";
    public string OffEnd { get; set; } = "";
    public List<HolidayMakeup> Makeups { get; set; } = new();

    /// <summary>
    /// The Makeups list is rebuilt from cloned items, so changing the copy's makeups does not
    /// change this holiday.
    /// </summary>
    public HolidayItem Clone()
    {
        var copy = (HolidayItem)MemberwiseClone();
        copy.Makeups = Makeups.Select(m => m.Clone()).ToList();
        return copy;
    }
}

/// <summary>
/// 日期调班。
/// </summary>
public sealed class SwapTarget
{
    public string Date { get; set; } = "";
    public List<string> Slots { get; set; } = new();
    public string Room { get; set; } = "";

    /// <summary>
    /// The Slots list is copied so that adding or removing slots on the copy leaves the source
    /// unchanged.
    /// </summary>
    public SwapTarget Clone()
    {
        var copy = (SwapTarget)MemberwiseClone();
        copy.Slots = new List<string>(Slots);
        return copy;
    }
}

public sealed class SwapItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string SourceDate { get; set; } = "";
    public List<string> SourceSlots { get; set; } = new();
    public List<SwapTarget> Targets { get; set; } = new();

    /// <summary>
    /// Copies SourceSlots and clones each target, so no lists are shared between the copy and the
    /// original.
    /// </summary>
    public SwapItem Clone()
    {
        var copy = (SwapItem)MemberwiseClone();
        copy.SourceSlots = new List<string>(SourceSlots);
        copy.Targets = Targets.Select(t => t.Clone()).ToList();
        return copy;
    }
}

/// <summary>
/// 教务账号信息。
/// </summary>
public sealed class JwSettings
{
    public string SchoolId { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public bool RememberPassword { get; set; } = true;
    /// <summary>自动拉取：off / launch / daily</summary>
    public string AutoMode { get; set; } = "off";
    /// <summary>HH:mm</summary>
    public string AutoTime { get; set; } = "07:30";
    public long LastSyncMs { get; set; }
    public bool Active { get; set; }
    public string LastError { get; set; } = "";

    public JwSettings Clone() => (JwSettings)MemberwiseClone();
}

/// <summary>
/// 应用偏好。
/// </summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "system";
    public bool SidebarOpen { get; set; } = true;
    public string NickName { get; set; } = "同学";
    public bool BlurEnabled { get; set; } = true;
    public string Transparency { get; set; } = "mica";
    public bool OnboardingDone { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool PureBlack { get; set; }
    public bool DevMode { get; set; }
    public bool AutoStart { get; set; }

    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}

/// <summary>
/// 全局状态的持久化快照。
/// </summary>
public sealed class AppData
{
    public int Version { get; set; } = 1;
    public ScheduleConfig Config { get; set; } = new();
    public List<SlotItem> Slots { get; set; } = new();
    public List<Course> Courses { get; set; } = new();
    public List<ExamItem> Exams { get; set; } = new();
    public List<HolidayItem> Holidays { get; set; } = new();
    public List<SwapItem> Swaps { get; set; } = new();
    public JwSettings Jw { get; set; } = new();
    public ReminderSettings Reminder { get; set; } = new();
    public AppSettings Settings { get; set; } = new();

    /// <summary>
    /// Config is normalized before the course loop because course weeks are clamped to
    /// Config.TotalWeeks. After this runs, every list and settings object is non-null.
    /// </summary>
    public void Normalize()
    {
        Config ??= new ScheduleConfig();
        Config.Normalize();
        Slots ??= new List<SlotItem>();
        Courses ??= new List<Course>();
        Exams ??= new List<ExamItem>();
        Holidays ??= new List<HolidayItem>();
        Swaps ??= new List<SwapItem>();
        Jw ??= new JwSettings();
        Reminder ??= new ReminderSettings();
        Settings ??= new AppSettings();

        if (string.IsNullOrWhiteSpace(Settings.NickName))
            Settings.NickName = "同学";

        if (string.IsNullOrWhiteSpace(Jw.AutoTime))
            Jw.AutoTime = "07:30";
        if (Jw.AutoMode is not ("off" or "launch" or "daily"))
            Jw.AutoMode = "off";

        // An unknown reminder mode becomes "normal", not "off", so reminders stay on.
        if (Reminder.Mode is not ("off" or "normal" or "focus"))
            Reminder.Mode = "normal";
        Reminder.AdvanceMinutes ??= new List<int> { 20, 0 };
        // The focus lead time is clamped to 0..ReminderMath.FocusAdvanceCap; a negative value
        // becomes 0.
        Reminder.FocusAdvanceMinutes = Math.Clamp(Reminder.FocusAdvanceMinutes, 0, ReminderMath.FocusAdvanceCap);

        foreach (var h in Holidays)
        {
            h.Makeups ??= new List<HolidayMakeup>();
            // A holiday with no end date ends on its start date.
            if (string.IsNullOrWhiteSpace(h.OffEnd))
                h.OffEnd = h.OffStart;
        }

        foreach (var s in Swaps)
        {
            s.SourceSlots ??= new List<string>();
            s.Targets ??= new List<SwapTarget>();
            foreach (var t in s.Targets)
                t.Slots ??= new List<string>();
        }
        // An empty slot table is replaced by the defaults, so later code always has at least one
        // slot.
        if (Slots.Count == 0)
            Slots = Defaults.CreateSlots();

        foreach (var c in Courses)
        {
            // With TotalWeeks 18, a course set to weeks 20–25 becomes 18–18, and a start of 0
            // becomes 1. An invalid Day is reset to 1 (Monday).
            if (c.Day is < 1 or > 7)
                c.Day = 1;
            if (c.WeekStart < 1) c.WeekStart = 1;
            if (c.WeekStart > Config.TotalWeeks) c.WeekStart = Config.TotalWeeks;
            if (c.WeekEnd < c.WeekStart) c.WeekEnd = c.WeekStart;
            if (c.WeekEnd > Config.TotalWeeks)
                c.WeekEnd = Config.TotalWeeks;
        }
    }
}

public static class Defaults
{
    /// <summary>
    /// Returns a new list on every call with fixed Ids s1–s6, so callers can change it without
    /// affecting later defaults.
    /// </summary>
    public static List<SlotItem> CreateSlots() =>
        new()
        {
            new SlotItem { Id = "s1", Name = "第1-2节", StartTime = "08:00", EndTime = "09:40" },
            new SlotItem { Id = "s2", Name = "第3-4节", StartTime = "10:00", EndTime = "11:40" },
            new SlotItem { Id = "s3", Name = "第5-6节", StartTime = "14:00", EndTime = "15:40" },
            new SlotItem { Id = "s4", Name = "第7-8节", StartTime = "16:00", EndTime = "17:40" },
            new SlotItem { Id = "s5", Name = "第9-10节", StartTime = "19:00", EndTime = "20:40" },
            new SlotItem { Id = "s6", Name = "第11-12节", StartTime = "20:50", EndTime = "22:30" },
        };

    /// <summary>
    /// Only these members are set here; Jw, Reminder, Holidays and Swaps come from the AppData
    /// property initializers. Only Config.Normalize is called, not the full AppData.Normalize.
    /// </summary>
    public static AppData Create()
    {
        var data = new AppData
        {
            Config = new ScheduleConfig(),
            Slots = CreateSlots(),
            Courses = new List<Course>(),
            Exams = new List<ExamItem>(),
            Settings = new AppSettings(),
        };
        data.Config.Normalize();
        return data;
    }

    /// <summary>写入演示课表（仅当课程为空时）。</summary>
    public static void SeedDemo(AppData data)
    {
        // Only the course count is checked, so the two demo exams are appended even when exams
        // already exist.
        if (data.Courses.Count > 0) return;
        data.Courses.AddRange(new[]
        {
            new Course { Name = "高等数学 A", Teacher = "张伟", Room = "教1-101", Day = 1, Slot = "第1-2节", WeekStart = 1, WeekEnd = 16, Type = "必修", Credit = 5, Exam = "考试", Unit = "数学学院" },
            new Course { Name = "大学英语", Teacher = "李静", Room = "教2-203", Day = 2, Slot = "第3-4节", WeekStart = 1, WeekEnd = 16, Type = "必修", Credit = 3, Exam = "考试", Unit = "外国语学院" },
            new Course { Name = "数据结构与算法", Teacher = "王强", Room = "实验楼A-305", Day = 3, Slot = "第5-6节", WeekStart = 1, WeekEnd = 16, Type = "必修", Credit = 4, Exam = "考试", Unit = "计算机学院" },
            new Course { Name = "软件工程导论", Teacher = "陈明", Room = "教1-204", Day = 4, Slot = "第7-8节", WeekStart = 1, WeekEnd = 12, Type = "必修", Credit = 2, Exam = "考查", Unit = "计算机学院" },
            new Course { Name = "体育 · 篮球", Teacher = "孙浩", Room = "西区篮球场", Day = 5, Slot = "第3-4节", WeekStart = 1, WeekEnd = 16, Type = "必修", Credit = 1, Exam = "考查", Unit = "体育学院" },
        });
        data.Exams.AddRange(new[]
        {
            new ExamItem { Course = "高等数学 A", Room = "教1-101", Time = "2027-01-08 09:00-11:00" },
            new ExamItem { Course = "大学英语", Room = "教2-203", Time = "2027-01-10 14:30-16:30" },
        });
    }
}
