using UniversitySchedule.Core;
using static UniversitySchedule.Core.ReminderMath;

namespace UniversitySchedule.Core.Tests;

public class ReminderTests
{
    static readonly DateOnly Day = new(2026, 9, 7);

    static ClassEvent Event(string name, int h1, int m1, int h2, int m2, int slot, int slotEnd = -1) => new()
    {
        Course = new Course { Name = name, Room = "教1-101" },
        Date = Day,
        StartTime = new TimeOnly(h1, m1),
        EndTime = new TimeOnly(h2, m2),
        SlotLabel = $"第{slot + 1}节",
        SlotStartIndex = slot,
        SlotEndIndex = slotEnd < 0 ? slot : slotEnd,
    };

    static DateTime At(int h, int m, int s = 0) => Day.ToDateTime(new TimeOnly(h, m, s));

    [Fact]
    public void FocusStateWalksABlockOfTwoBackToBackClasses()
    {
        var first = Event("高数", 8, 0, 9, 40, 0);
        var second = Event("英语", 10, 0, 11, 40, 1);
        var block = Assert.Single(BuildClassBlocks([second, first]));

        FocusPhase? PhaseAt(DateTime now, ClassEvent? expected = null)
        {
            var state = FocusStateFor(block, now, advanceMinutes: 10);
            if (state is not null && expected is not null) Assert.Same(expected, state.Event);
            return state?.Phase;
        }

        Assert.Null(PhaseAt(At(7, 45)));
        Assert.Equal(FocusPhase.Pre, PhaseAt(At(7, 55), first));
        Assert.Equal(FocusPhase.StartAck, PhaseAt(At(8, 0, 5), first));
        Assert.Equal(FocusPhase.In, PhaseAt(At(9, 0), first));
        Assert.Equal(FocusPhase.EndAck, PhaseAt(At(9, 40, 5), first));
        Assert.Equal(FocusPhase.Pre, PhaseAt(At(9, 40, 20), second));
        Assert.Equal(FocusPhase.Pre, PhaseAt(At(9, 45), second));
        Assert.Equal(FocusPhase.In, PhaseAt(At(11, 0), second));
        Assert.Null(PhaseAt(At(11, 41)));

        Assert.Equal("还有5分钟上课", FocusTitle(FocusStateFor(block, At(7, 55), 10)!));
        Assert.Equal("还有40分钟下课", FocusTitle(FocusStateFor(block, At(9, 0), 10)!));
        Assert.Equal("上课了", FocusTitle(FocusStateFor(block, At(8, 0, 5), 10)!));
        Assert.Equal("下课了", FocusTitle(FocusStateFor(block, At(9, 40, 5), 10)!));
    }

    [Fact]
    public void BlocksBreakAtLongGapsAndEventsSplitAtSlotGaps()
    {
        var blocks = BuildClassBlocks([Event("高数", 8, 0, 9, 40, 0), Event("英语", 10, 0, 11, 40, 1), Event("物理", 14, 0, 15, 40, 2)]);
        Assert.Equal([2, 1], blocks.Select(b => b.Count));

        var slots = new List<SlotItem>
        {
            new() { Name = "第1节", StartTime = "08:00", EndTime = "08:45" },
            new() { Name = "第2节", StartTime = "08:55", EndTime = "09:40" },
            new() { Name = "第3节", StartTime = "09:40", EndTime = "10:25" },
        };
        var split = SplitEventsAtGaps([Event("高数", 8, 0, 10, 25, 0, 2)], slots);
        Assert.Equal([("08:00", "08:45"), ("08:55", "10:25")], split.Select(e => (e.StartText, e.EndText)));
        Assert.Equal("第2节-第3节", split[1].SlotLabel);
    }

    [Fact]
    public void AdvancesDropNegativesCapAt240AndDefaultToZero()
    {
        Assert.Equal([10, 240], new ReminderSettings { AdvanceMinutes = [-5, 300, 10, 10] }.Advances);
        Assert.Equal([0], new ReminderSettings { AdvanceMinutes = [-1] }.Advances);
    }

    [Fact]
    public void DailyBriefPlansMorningAndNoon()
    {
        var reminder = new ReminderSettings { BriefAdvanceMinutes = 60, BriefGapMinutes = 30 };
        var morning = new[] { Event("高数", 8, 0, 9, 40, 0), Event("英语", 10, 0, 11, 40, 1) };
        var afternoon = new[] { Event("物理", 14, 0, 15, 40, 2), Event("体育", 16, 0, 17, 40, 3) };

        var plans = DailyBriefMath.Plans([.. morning, .. afternoon], reminder, Day);
        Assert.Equal([(BriefKind.Morning, At(7, 0), 2), (BriefKind.Noon, At(13, 0), 2)],
            plans.Select(p => (p.Kind, p.TriggerAt, p.Events.Count)));

        var onlyAfternoon = Assert.Single(DailyBriefMath.Plans(afternoon, reminder, Day));
        Assert.Equal(BriefKind.Noon, onlyAfternoon.Kind);
    }

    [Fact]
    public void DailyBriefTextsSayWhatTheyLeaveOut()
    {
        var names = new[] { "高数", "英语", "物理", "化学", "高数", "英语", "物理" };
        var events = names.Select((n, i) => Event(n, 8 + i, 0, 8 + i, 45, i)).ToList();
        var plan = new DailyBriefPlan { Kind = BriefKind.Morning, Date = Day, Events = events };

        Assert.StartsWith("共 7 节 · 08:00~14:45", plan.BodyText);
        Assert.EndsWith("…还有 1 节", plan.BodyText);
        Assert.Equal("《高数》、《英语》、《物理》 等 4 门", plan.SummaryText);
    }
}
