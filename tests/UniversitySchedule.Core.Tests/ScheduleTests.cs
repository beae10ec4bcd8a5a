using UniversitySchedule.Core;

namespace UniversitySchedule.Core.Tests;

public class MarkdownTests
{
    [Fact]
    public void ExportThenImportGivesTheSameTimetable()
    {
        var data = Defaults.Create();
        Defaults.SeedDemo(data);
        data.Config.TotalWeeks = 20;
        data.Config.School = "测试大学";
        data.Courses[0].Color = "#FF5252,#FFFFFF";

        var result = MarkdownCodec.Import(MarkdownCodec.Export(data));

        Assert.Empty(result.Errors);
        Assert.True(result.HasExamsSection);
        Assert.Equal(20, result.Data.Config.TotalWeeks);
        Assert.Equal("测试大学", result.Data.Config.School);
        Assert.Equal(data.Slots.Select(s => (s.Name, s.StartTime, s.EndTime)),
            result.Data.Slots.Select(s => (s.Name, s.StartTime, s.EndTime)));
        Assert.Equal(data.Courses.Select(c => (c.Name, c.Teacher, c.Room, c.Day, c.Slot, c.WeekStart, c.WeekEnd, c.Credit, c.Color)),
            result.Data.Courses.Select(c => (c.Name, c.Teacher, c.Room, c.Day, c.Slot, c.WeekStart, c.WeekEnd, c.Credit, c.Color)));
        Assert.Equal(data.Exams.Select(e => (e.Course, e.Room, e.Time)), result.Data.Exams.Select(e => (e.Course, e.Room, e.Time)));
    }

    [Fact]
    public void CourseRowWithBadWeekdayIsReportedWithItsLine()
    {
        var text = "## 课程\n| 课程名 | 教师 | 教室 | 星期 | 时间段 | 起始周 | 结束周 |\n|--|--|--|--|--|--|--|\n" +
                   "| 高数 | 张 | 101 | 1 | 第1-2节 | 1 | 16 |\n| 英语 | 李 | 102 | 9 | 第3-4节 | 1 | 16 |\n";

        var result = MarkdownCodec.Import(text);

        Assert.Equal("高数", Assert.Single(result.Data.Courses).Name);
        Assert.Contains("第 5 行", Assert.Single(result.Errors));
    }
}

public class TimetableRuleTests
{
    // 2026-09-07 是周一，第 1 周开始。
    static AppData Semester(params Course[] courses)
    {
        var data = Defaults.Create();
        data.Config.StartDate = "2026-09-07";
        data.Courses.AddRange(courses);
        return data;
    }

    static Course Monday(string name = "高数", string slot = "第1-2节") =>
        new() { Name = name, Day = 1, Slot = slot, WeekStart = 1, WeekEnd = 16, Room = "教1-101" };

    [Fact]
    public void HolidayHasNoClassAndMakeupDayHasTheSourceDaysClasses()
    {
        var data = Semester(Monday());
        data.Holidays.Add(new HolidayItem
        {
            Name = "国庆", OffStart = "2026-10-05", OffEnd = "2026-10-05",
            Makeups = { new HolidayMakeup { Date = "2026-10-10", SourceDate = "2026-10-05" } },
        });

        var events = ReminderMath.UpcomingClassEvents(data, new DateTime(2026, 10, 5), horizonDays: 7);

        var ev = Assert.Single(events);
        Assert.Equal(new DateOnly(2026, 10, 10), ev.Date);
        Assert.Equal(new TimeOnly(8, 0), ev.StartTime);
    }

    [Fact]
    public void SwapMovesClassesToTheTargetDateAndSlots()
    {
        var data = Semester(Monday());
        data.Swaps.Add(new SwapItem
        {
            Name = "调课", SourceDate = "2026-09-14", SourceSlots = { "第1-2节" },
            Targets = { new SwapTarget { Date = "2026-09-16", Slots = { "第5-6节" }, Room = "教3-301" } },
        });

        var events = ReminderMath.UpcomingClassEvents(data, new DateTime(2026, 9, 14), horizonDays: 3);

        var ev = Assert.Single(events);
        Assert.Equal(new DateOnly(2026, 9, 16), ev.Date);
        Assert.Equal("第5-6节", ev.SlotLabel);
        Assert.Equal("教3-301", ev.Course!.Room);
    }

    [Fact]
    public void SwapSourceCheckFindsEachSlotOfACourse()
    {
        var data = Semester(Monday(slot: "第1-2节、第3-4节"));
        bool Has(string slot) => SwapRules.HasSourceCoursesOn(new DateOnly(2026, 9, 14), [slot], data.Courses, data.Config, data.Holidays, data.Swaps);

        Assert.True(Has("第1-2节"));
        Assert.True(Has("第3-4节"));
        Assert.False(Has("第5-6节"));
    }

    [Fact]
    public void RetakeUnderARegularClassIsHidden()
    {
        var data = Semester(Monday(), Monday("高数（重修）"), Monday("线代（重修）", "第3-4节"));

        var events = ReminderMath.UpcomingClassEvents(data, new DateTime(2026, 9, 7), horizonDays: 1);

        Assert.Equal(["高数", "线代（重修）"], events.Select(e => e.Course!.Name));
    }

    [Fact]
    public void TwoDigitPeriodsFindTheirOwnSlots()
    {
        var slots = Enumerable.Range(1, 12).Select(n => new SlotItem { Name = $"第{n}节" }).ToList();
        Assert.Equal((9, 10), ReminderMath.FindSlotRange("第10-11节", slots));
    }

    [Fact]
    public void WeekBeforeTheSemesterStartIsZero()
    {
        var config = new ScheduleConfig { StartDate = "2026-09-07" };
        Assert.Equal(0, WeekMath.WeekOfDate(config, new DateOnly(2026, 9, 6)));
        Assert.Equal(1, WeekMath.WeekOfDate(config, new DateOnly(2026, 9, 13)));
        Assert.Equal(2, WeekMath.WeekOfDate(config, new DateOnly(2026, 9, 14)));
    }
}

[Collection("home")]
public class ScheduleStoreTests(TempHome home)
{
    [Fact]
    public void SaveThenLoadGivesTheSameData()
    {
        home.Reset();
        var store = new ScheduleStore();
        store.Data.Courses.Add(new Course { Name = "编译原理", Day = 3, Slot = "第5-6节" });
        store.Data.Settings.NickName = "小明";
        store.Save();

        var again = new ScheduleStore();
        again.Load();

        Assert.Equal("编译原理", Assert.Single(again.Data.Courses).Name);
        Assert.Equal("小明", again.Data.Settings.NickName);
        Assert.StartsWith(home.Dir, again.FilePath);
    }

    [Fact]
    public void SaveThatCannotWriteThrows()
    {
        home.Reset();
        Directory.CreateDirectory(DataPaths.DataFile);

        Assert.ThrowsAny<IOException>(() => new ScheduleStore().Save());
    }

    [Fact]
    public void CorruptDataIsKeptAsBadAndDemoDataLoaded()
    {
        home.Reset();
        Directory.CreateDirectory(DataPaths.Root);
        File.WriteAllText(DataPaths.DataFile, "{ 不是 json");

        var store = new ScheduleStore();
        store.Load();

        Assert.Equal("{ 不是 json", File.ReadAllText(DataPaths.DataFile + ".bad"));
        Assert.Equal(5, store.Data.Courses.Count);
        Assert.False(store.Data.Settings.OnboardingDone);
    }
}
