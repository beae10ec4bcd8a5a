/*
 * Turns the stored timetable into dated class events and drives the class countdown text.
 * UpcomingClassEvents walks each day of a horizon and applies holiday makeup days and slot swaps.
 * It maps each course's slot text to slot indices with FindSlotRange and reads slot times with
 * TryParseTime. Callers can then split events at time gaps with SplitEventsAtGaps and group
 * back-to-back events with BuildClassBlocks. FocusStateFor finds the phase of a block at a given
 * moment, ToCountdownState moves acknowledgement phases on to a countdown, and FocusTitle and
 * FocusBody render a state as text.
 */
namespace UniversitySchedule.Core;

public static class ReminderMath
{
    public const int AdvanceMax = 240;
    public const int FocusAdvanceCap = 120;
    public const int BackToBackMaxGapMinutes = 60;
    /// <summary>
    /// StartAckSeconds is how long the StartAck phase lasts after a class begins, and EndAckSeconds
    /// is the same after it ends. TailSeconds bounds how long after an end FocusStateFor still
    /// returns a state.
    /// </summary>
    public const int StartAckSeconds = 15;
    public const int EndAckSeconds = 15;
    public const int TailSeconds = 30;

    /// <summary>
    /// Maps full-width digits, the full-width colon and the ideographic space to ASCII before
    /// parsing, so "８：３０" parses as 08:30. Null, blank or unmatched text returns false with time
    /// left at default.
    /// </summary>
    public static bool TryParseTime(string? text, out TimeOnly time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var chars = text.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c >= '０' && c <= '９') chars[i] = (char)(c - '０' + '0');
            else if (c == '：') chars[i] = ':';
            else if (c == '　') chars[i] = ' ';
        }

        // Parsing uses the invariant culture, and a value with seconds must fit the HH:mm:ss
        // shape.
        return TimeOnly.TryParseExact(new string(chars).Trim(),
            new[] { "H:mm", "HH:mm", "H:m", "HH:mm:ss" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out time);
    }

    /// <summary>
    /// Maps a course's slot text to an inclusive range of indices into slots. Tokens are split only
    /// on the three listed separators and first matched against trimmed slot names, which gives the
    /// smallest and largest matched index. Returns null when there are no slots, the text is blank,
    /// or no token is usable.
    /// </summary>
    public static (int Start, int End)? FindSlotRange(string? slotStr, IReadOnlyList<SlotItem> slots)
    {
        if (slots.Count == 0 || string.IsNullOrWhiteSpace(slotStr)) return null;
        var names = slots.Select(s => s.Name.Trim()).ToList();
        var parts = slotStr.Split(new[] { '、', '，', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length > 0).ToList();
        if (parts.Count == 0) return null;

        var indices = new List<int>();
        foreach (var part in parts)
        {
            var idx = names.IndexOf(part);
            if (idx >= 0) indices.Add(idx);
        }

        if (indices.Count > 0)
            return (indices.Min(), indices.Max());

        // When no token is a slot name, every digit run is collected. With slots named 第1节 to 第6节,
        // "3-4" gives the numbers 3 and 4 and resolves to (2, 3).
        var nums = new List<int>();
        foreach (var part in parts)
            for (var i = 0; i < part.Length; i++)
                if (char.IsDigit(part[i]))
                {
                    var n = 0;
                    for (; i < part.Length && char.IsDigit(part[i]); i++) n = n * 10 + part[i] - '0';
                    nums.Add(n);
                }

        if (nums.Count == 0) return null;

        var first = nums.Min();
        var last = nums.Count >= 2 ? nums.Max() : first;

        var fs = names.IndexOf($"第{first}节");
        if (fs >= 0)
        {
            var ls = names.IndexOf($"第{last}节");
            // If the highest number has no slot of that name, the range collapses to the start
            // slot.
            return (fs, Math.Max(fs, ls >= 0 ? ls : fs));
        }

        // Otherwise the numbers are treated as 1-based positions clamped into the list. For
        // example, "7" with 5 slots gives (4, 4).
        var sStart = Math.Clamp(first - 1, 0, slots.Count - 1);
        var sEnd = Math.Clamp(last - 1, 0, slots.Count - 1);
        return (sStart, Math.Max(sStart, sEnd));
    }

    /// <summary>
    /// Builds events for horizonDays days starting at the date of now. Days before the term
    /// StartDate are skipped; if StartDate does not parse, today is used. There is no result when
    /// there are no courses or no slots.
    /// </summary>
    public static List<ClassEvent> UpcomingClassEvents(AppData data, DateTime now, int horizonDays = 37)
    {
        var courses = data.Courses;
        var config = data.Config;
        var slots = data.Slots;
        if (courses.Count == 0 || slots.Count == 0) return new List<ClassEvent>();
        if (!WeekMath.TryParseDate(config.StartDate, out var startDate))
            startDate = DateOnly.FromDateTime(now);

        var result = new List<ClassEvent>();
        var today = DateOnly.FromDateTime(now);
        var holidays = data.Holidays;
        var swaps = data.Swaps;

        for (var offset = 0; offset < horizonDays; offset++)
        {
            var date = today.AddDays(offset);
            if (date < startDate) continue;

            // On a makeup day, the weekday and week number come from the source date while the
            // event keeps the real date. A holiday without a makeup drops the day.
            DateOnly? effectiveDate = null;
            if (holidays.Count > 0)
            {
                var mk = HolidayRules.MakeupOn(holidays, date);
                if (mk.HasValue && SchoolDate.TryParse(mk.Value.Makeup.SourceDate, out var src))
                    effectiveDate = src;
                else if (HolidayRules.HolidayOn(holidays, date) != null)
                    continue;
            }

            var eff = effectiveDate ?? date;
            var weekday = SwapRules.DayOfWeekNumber(eff);
            var weekOfEffective = WeekMath.WeekOfDate(config, eff);
            // Days whose effective week is outside 1..TotalWeeks produce no events at all, not
            // even swapped-in ones.
            if (weekOfEffective < 1 || weekOfEffective > config.TotalWeeks) continue;

            // Slot names swapped out on the real date are removed from every regular course below.
            var swappedOut = swaps.Count > 0 ? SwapRules.SwappedOutSlots(swaps, date) : new HashSet<string>(StringComparer.Ordinal);
            foreach (var course in courses)
            {
                // A course whose room is exactly "-" is not turned into an event.
                if (course.Room == "-") continue;
                if (course.Day != weekday) continue;
                if (weekOfEffective < course.WeekStart || weekOfEffective > course.WeekEnd) continue;
                var range = FindSlotRange(course.Slot, slots);
                if (range == null) continue;

                // Gaps left by swapped-out middle slots are not split here. Slots 0..2 with slot 1
                // swapped out still give one event spanning slot 0 to slot 2.
                var fullIndices = new List<int>();
                for (var i = range.Value.Start; i <= range.Value.End; i++)
                {
                    if (i < 0 || i >= slots.Count) continue;
                    if (swappedOut.Contains(slots[i].Name)) continue;
                    fullIndices.Add(i);
                }
                if (fullIndices.Count == 0) continue;

                var firstSlot = fullIndices.First();
                var lastSlot = fullIndices.Last();
                var slotLabel = firstSlot == lastSlot ? slots[firstSlot].Name : $"{slots[firstSlot].Name}-{slots[lastSlot].Name}";

                // An event is added only when the first slot's start time parses. An unparseable
                // end time gives a zero-length event at the start.
                if (TryParseTime(slots[firstSlot].StartTime, out var start))
                {
                    if (!TryParseTime(slots[lastSlot].EndTime, out var end))
                        end = start;

                    result.Add(new ClassEvent
                    {
                        Course = course,
                        Date = date,
                        StartTime = start,
                        EndTime = end,
                        SlotLabel = slotLabel,
                        SlotStartIndex = firstSlot,
                        SlotEndIndex = lastSlot,
                    });
                }
            }

            // For each swap landing on this date, the source and target slot lists keep only names
            // that exist in slots. The courses returned for the swap's source date are then
            // re-timed into the target slots.
            if (swaps.Count > 0)
            {
                foreach (var hit in SwapRules.SwappedInCourses(swaps, date))
                {
                    var srcSlots = hit.SourceSlots.Select(n => slots.FirstOrDefault(s => s.Name == n)?.Name)
                        .Where(n => n is not null).Select(n => n!).ToList();
                    var tgtSlots = hit.TargetSlots.Select(n => slots.FirstOrDefault(s => s.Name == n)?.Name)
                        .Where(n => n is not null).Select(n => n!).ToList();
                    if (srcSlots.Count == 0 || tgtSlots.Count == 0) continue;

                    // A target slot found in ownSkip, which is built with this swap's Id, is
                    // dropped.
                    var ownSkip = SwapRules.SwappedOutSlotsExcept(swaps, date, hit.Swap.Id);

                    IEnumerable<Course> srcCourses = SwapRules.SourceCoursesOnDate(
                        hit.SourceDate, courses, config, holidays, swaps, 0, null);

                    foreach (var raw in srcCourses)
                    {
                        // The course is cloned before its room is overridden, so the stored course
                        // keeps its own room. Without a target room, the shared instance is used.
                        var course = !string.IsNullOrWhiteSpace(hit.TargetRoom)
                            ? raw.Clone()
                            : raw;
                        if (!string.IsNullOrWhiteSpace(hit.TargetRoom))
                            course.Room = hit.TargetRoom!;

                        var tokens = raw.Slot.Split(new[] { '、', '，', ',' },
                            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                        // Source and target slots pair up by position, and a source slot the
                        // course does not list is skipped. Source slots beyond the target list all
                        // map to the last target. For example, sources [A,B,C], targets [X,Y] and
                        // course slots "A,C" give A→X and C→Y.
                        var resolved = new List<int>();
                        for (var i = 0; i < srcSlots.Count; i++)
                        {
                            var src = srcSlots[i];
                            if (!tokens.Contains(src, StringComparer.Ordinal))
                                continue;
                            var target = i < tgtSlots.Count ? tgtSlots[i] : tgtSlots[^1];
                            if (ownSkip.Contains(target)) continue;
                            var idx = SlotIndexOf(target, slots);
                            if (idx < 0) continue;
                            resolved.Add(idx);
                        }
                        if (resolved.Count == 0) continue;

                        // Sorted indices are cut into runs of consecutive values, and each run
                        // becomes its own event, so [2,3,5] gives 2-3 and 5. A repeated index
                        // starts a new run.
                        resolved.Sort();
                        var start = 0;
                        while (start < resolved.Count)
                        {
                            var end = start;
                            while (end + 1 < resolved.Count && resolved[end + 1] == resolved[end] + 1) end++;
                            var firstIdx = resolved[start];
                            var lastIdx = resolved[end];
                            // A run whose first start time does not parse is skipped entirely.
                            if (!TryParseTime(slots[firstIdx].StartTime, out var s0)) { start = end + 1; continue; }
                            if (!TryParseTime(slots[lastIdx].EndTime, out var e0)) e0 = s0;

                            result.Add(new ClassEvent
                            {
                                Course = course,
                                Date = date,
                                StartTime = s0,
                                EndTime = e0,
                                SlotLabel = firstIdx == lastIdx ? slots[firstIdx].Name : $"{slots[firstIdx].Name}-{slots[lastIdx].Name}",
                                SlotStartIndex = firstIdx,
                                SlotEndIndex = lastIdx,
                            });
                            start = end + 1;
                        }
                    }
                }
            }
        }

        // A retake event is dropped when a non-retake event on the same date overlaps it. Both
        // comparisons are inclusive, so events that merely touch also count as overlapping.
        return result
            .Where(ev => !ev.IsRetake || !result.Any(other =>
                !ReferenceEquals(other, ev) && !other.IsRetake && other.Date == ev.Date && other.StartTime <= ev.EndTime && other.EndTime >= ev.StartTime))
            .OrderBy(e => e.Date).ThenBy(e => e.StartTime).ThenBy(e => e.SlotStartIndex)
            .ToList();
    }

    /// <summary>
    /// Exact ordinal match without trimming, unlike FindSlotRange, which trims slot names.
    /// </summary>
    private static int SlotIndexOf(string slotName, IReadOnlyList<SlotItem> slots)
    {
        for (var i = 0; i < slots.Count; i++)
            if (string.Equals(slots[i].Name, slotName, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Sorts like UpcomingClassEvents, so input order does not matter. A new block starts whenever
    /// the last event of the current block is not BackToBackWith the next event. Empty input gives
    /// no blocks.
    /// </summary>
    public static List<List<ClassEvent>> BuildClassBlocks(List<ClassEvent> events)
    {
        var blocks = new List<List<ClassEvent>>();
        if (events.Count == 0) return blocks;

        var sorted = events.OrderBy(e => e.Date).ThenBy(e => e.StartTime).ThenBy(e => e.SlotStartIndex).ToList();
        var current = new List<ClassEvent>();
        foreach (var ev in sorted)
        {
            if (current.Count > 0 && !current[^1].BackToBackWith(ev))
            {
                blocks.Add(current);
                current = new List<ClassEvent>();
            }
            current.Add(ev);
        }

        if (current.Count > 0) blocks.Add(current);
        return blocks;
    }

    /// <summary>
    /// 把节次之间存在时间间隔的事件拆成多段，避免通知把不连续的时间写成一节课。
    /// </summary>
    public static List<ClassEvent> SplitEventsAtGaps(List<ClassEvent> events, IReadOnlyList<SlotItem> slots)
    {
        // Empty input comes back as the same list instance.
        if (events.Count == 0 || slots.Count == 0) return events;
        var result = new List<ClassEvent>(events.Count);
        foreach (var ev in events)
        {
            // Single-slot events and events whose indices fall outside slots pass through
            // unchanged.
            if (ev.SlotStartIndex < 0 || ev.SlotEndIndex <= ev.SlotStartIndex || ev.SlotEndIndex >= slots.Count)
            {
                result.Add(ev);
                continue;
            }
            var segments = new List<(int Start, int End)>();
            var segStart = ev.SlotStartIndex;
            var prev = ev.SlotStartIndex;
            // A new segment starts wherever a slot begins strictly after the previous slot ends.
            // If either time fails to parse, the slots stay joined. Slots 0..3 with a gap between
            // 1 and 2 give (0,1) and (2,3).
            for (var idx = ev.SlotStartIndex + 1; idx <= ev.SlotEndIndex; idx++)
            {
                var okPrev = TryParseTime(slots[prev].EndTime, out var prevEnd);
                var okCur = TryParseTime(slots[idx].StartTime, out var curStart);
                if (okPrev && okCur && curStart > prevEnd)
                {
                    segments.Add((segStart, prev));
                    segStart = idx;
                }
                prev = idx;
            }
            segments.Add((segStart, prev));

            // An event with no gap is kept as the same instance rather than rebuilt.
            if (segments.Count == 1)
            {
                result.Add(ev);
                continue;
            }
            foreach (var (a, b) in segments)
            {
                // A segment whose start time does not parse is dropped.
                if (!TryParseTime(slots[a].StartTime, out var startT)) continue;
                if (!TryParseTime(slots[b].EndTime, out var endT)) endT = startT;
                var label = a == b ? slots[a].Name : $"{slots[a].Name}-{slots[b].Name}";
                result.Add(new ClassEvent
                {
                    Course = ev.Course,
                    Date = ev.Date,
                    StartTime = startT,
                    EndTime = endT,
                    SlotLabel = label,
                    SlotStartIndex = a,
                    SlotEndIndex = b,
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Rounds partial minutes up: 61 seconds gives 2, 60 gives 1, and a target at or before now
    /// gives 0.
    /// </summary>
    public static int CeilMinutesTo(DateTime target, DateTime now)
    {
        var seconds = (target - now).TotalSeconds;
        return seconds <= 0 ? 0 : (int)Math.Ceiling(seconds / 60.0);
    }

    /// <summary>
    /// IndexInBlock is 1-based, so Block[IndexInBlock] is the event after Event. MinutesLeft is a
    /// rounded-up minute count.
    /// </summary>
    public sealed class FocusState
    {
        public List<ClassEvent> Block { get; init; } = new();
        public ClassEvent Event { get; init; } = null!;
        public FocusPhase Phase { get; init; }
        public int MinutesLeft { get; init; }
        public int IndexInBlock { get; init; }
        public ClassEvent? Next { get; init; }
    }

    /// <summary>
    /// Pre lasts until an event starts, StartAck for StartAckSeconds after that, In until it ends,
    /// EndAck for EndAckSeconds after the end, and EndNext until TailSeconds after the last event's
    /// end.
    /// </summary>
    public enum FocusPhase { Pre, StartAck, In, EndAck, EndNext }

    /// <summary>
    /// Returns null outside the window from advanceMinutes before the first start to TailSeconds
    /// after the last end. Events are checked in order, and the first phase window that contains
    /// now wins.
    /// </summary>
    public static FocusState? FocusStateFor(List<ClassEvent> block, DateTime now, int advanceMinutes)
    {
        if (block.Count == 0) return null;
        var first = block[0];
        var last = block[^1];
        var before = first.StartDateTime.AddMinutes(-advanceMinutes);
        var after = last.EndDateTime;
        if (now < before || now > after.AddSeconds(TailSeconds)) return null;

        for (var i = 0; i < block.Count; i++)
        {
            var ev = block[i];
            var reveal = ev.StartDateTime;
            var end = ev.EndDateTime;
            if (now < reveal) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.Pre,
                MinutesLeft = CeilMinutesTo(reveal, now),
                IndexInBlock = i + 1,
            };
            if (now < reveal.AddSeconds(StartAckSeconds)) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.StartAck,
                MinutesLeft = 0,
                IndexInBlock = i + 1,
            };
            if (now < end) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.In,
                MinutesLeft = CeilMinutesTo(end, now),
                IndexInBlock = i + 1,
            };
            if (now < end.AddSeconds(EndAckSeconds)) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.EndAck,
                MinutesLeft = 0,
                IndexInBlock = i + 1,
            };
            // After EndAck, an event that has a successor breaks out to the second pass, so only
            // the last event reports EndNext. For classes 8:00-8:45 and 8:55-9:40, at 8:45:20 the
            // second pass gives Pre for the second class with 10 minutes left.
            if (now < end.AddSeconds(TailSeconds))
            {
                var next = i + 1 < block.Count ? block[i + 1] : null;
                if (next != null) break;
                return new FocusState
                {
                    Block = block,
                    Event = ev,
                    Phase = FocusPhase.EndNext,
                    MinutesLeft = 0,
                    IndexInBlock = i + 1,
                };
            }
        }
        // This second pass reports the first event that has not yet ended, as Pre or In, with no
        // acknowledgement phases.
        for (var i = 0; i < block.Count; i++)
        {
            var ev = block[i];
            if (now < ev.StartDateTime) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.Pre,
                MinutesLeft = CeilMinutesTo(ev.StartDateTime, now),
                IndexInBlock = i + 1,
            };
            if (now < ev.EndDateTime) return new FocusState
            {
                Block = block,
                Event = ev,
                Phase = FocusPhase.In,
                MinutesLeft = CeilMinutesTo(ev.EndDateTime, now),
                IndexInBlock = i + 1,
            };
        }
        return null;
    }

    /// <summary>
    /// True when both events have the same course name and the next starts strictly after the
    /// previous ends. This is what counts as a break inside one course. A null course compares
    /// equal to another null course.
    /// </summary>
    static bool SameCourseGap(ClassEvent prev, ClassEvent next)
        => string.Equals(prev.Course?.Name, next.Course?.Name, StringComparison.Ordinal)
           && next.StartDateTime > prev.EndDateTime;

    /// <summary>
    /// Because IndexInBlock is 1-based, the previous event is at IndexInBlock - 2. The first event
    /// has none.
    /// </summary>
    static ClassEvent? PrevOf(FocusState state)
        => state.IndexInBlock > 1 ? state.Block.ElementAtOrDefault(state.IndexInBlock - 2) : null;

    public static bool BreakFollows(FocusState state)
        => state.Block.ElementAtOrDefault(state.IndexInBlock) is { } next && SameCourseGap(state.Event, next);

    /// <summary>
    /// True while counting down to a same-course class that resumes after a break.
    /// </summary>
    public static bool BreakNow(FocusState state)
        => state.Phase == FocusPhase.Pre
           && PrevOf(state) is { } prev && SameCourseGap(prev, state.Event);

    /// <summary>
    /// True during the acknowledgement when a same-course class resumes after a break.
    /// </summary>
    public static bool ResumesAfterBreak(FocusState state)
        => state.Phase == FocusPhase.StartAck
           && PrevOf(state) is { } prev && SameCourseGap(prev, state.Event);

    /// <summary>
    /// StartAck becomes In for the same event. EndAck and EndNext move to the next event, as In if
    /// it has already started and Pre otherwise, or return null when there is none. Other phases
    /// come back unchanged.
    /// </summary>
    public static FocusState? ToCountdownState(FocusState state, DateTime now)
    {
        if (state.Phase == FocusPhase.StartAck)
            return new FocusState
            {
                Block = state.Block,
                Event = state.Event,
                Phase = FocusPhase.In,
                MinutesLeft = CeilMinutesTo(state.Event.EndDateTime, now),
                IndexInBlock = state.IndexInBlock,
            };

        if (state.Phase is FocusPhase.EndAck or FocusPhase.EndNext)
        {
            if (state.Block.ElementAtOrDefault(state.IndexInBlock) is not { } next)
                return null;
            if (now >= next.StartDateTime)
                return new FocusState
                {
                    Block = state.Block,
                    Event = next,
                    Phase = FocusPhase.In,
                    MinutesLeft = CeilMinutesTo(next.EndDateTime, now),
                    IndexInBlock = state.IndexInBlock + 1,
                };
            return new FocusState
            {
                Block = state.Block,
                Event = next,
                Phase = FocusPhase.Pre,
                MinutesLeft = CeilMinutesTo(next.StartDateTime, now),
                IndexInBlock = state.IndexInBlock + 1,
            };
        }

        return state;
    }

    /// <summary>
    /// Acknowledgement phases get fixed titles, and the break wordings are checked first only when
    /// breakOn is set. Any other phase gets a countdown to start (Pre) or to end.
    /// </summary>
    public static string FocusTitle(FocusState state, bool breakOn = false, bool showSeconds = false)
    {
        var minutesLeft = state.MinutesLeft;

        if (breakOn && ResumesAfterBreak(state)) return "继续上课";
        if (breakOn && state.Phase == FocusPhase.EndAck && BreakFollows(state)) return "开始休息";
        if (state.Phase == FocusPhase.StartAck) return "上课了";
        if (state.Phase is FocusPhase.EndAck or FocusPhase.EndNext) return "下课了";

        var suffix = CountdownSuffix(state, breakOn);
        var breakNow = breakOn && BreakNow(state);

        string value;
        if (showSeconds)
        {
            // With showSeconds, the remaining time is recomputed from DateTime.Now instead of
            // using MinutesLeft, so it reflects the moment of the call.
            var secondsLeft = (int)Math.Ceiling(((state.Phase == FocusPhase.Pre
                ? state.Event.StartDateTime
                : state.Event.EndDateTime) - DateTime.Now).TotalSeconds);
            if (secondsLeft <= 0) return breakNow ? "马上继续上课" : $"马上{suffix}";
            value = SecondsText(secondsLeft);
        }
        else
        {
            // Zero minutes left gives the immediate wording instead of a count.
            if (minutesLeft <= 0) return breakNow ? "马上继续上课" : $"马上{suffix}";
            value = MinutesText(minutesLeft);
        }

        // While waiting to resume after a same-course break, the break wording replaces the usual
        // suffix.
        if (breakNow) return $"课间还剩{value}";
        return $"还有{value}{suffix}";
    }

    /// <summary>
    /// 3725 gives 1小时2分05秒, 125 gives 2分05秒, and 45 gives 45秒. Negative input becomes 0.
    /// </summary>
    static string SecondsText(int seconds)
    {
        var value = Math.Max(0, seconds);
        var h = value / 3600;
        var m = (value % 3600) / 60;
        var s = value % 60;
        if (h > 0) return $"{h}小时{m}分{s:00}秒";
        return m > 0 ? $"{m}分{s:00}秒" : $"{s}秒";
    }

    /// <summary>
    /// Pre counts down to class start. Other phases count down to the end, using the break wording
    /// when a same-course break follows and breakOn is set.
    /// </summary>
    static string CountdownSuffix(FocusState state, bool breakOn)
        => state.Phase == FocusPhase.Pre ? "上课" : breakOn && BreakFollows(state) ? "休息" : "下课";

    /// <summary>
    /// The course name goes on the first line, then the time range and compact slot label. The room
    /// is appended only when it is not blank.
    /// </summary>
    public static string FocusBody(FocusState state)
    {
        var ev = state.Event;
        var location = $"{ev.TimeRangeText} · {ev.CompactSlotLabel}";
        if (!string.IsNullOrWhiteSpace(ev.Course.Room)) location += $" · {ev.Course.Room}";
        return ev.Course.Name + "\n" + location;
    }

    /// <summary>
    /// 45 gives 45分钟, 90 gives 1小时30分钟, and 120 gives 2小时. Negative input becomes 0.
    /// </summary>
    public static string MinutesText(int minutes)
    {
        var value = Math.Max(0, minutes);
        if (value < 60) return $"{value}分钟";
        var hours = value / 60;
        var remain = value % 60;
        return remain > 0 ? $"{hours}小时{remain}分钟" : $"{hours}小时";
    }
}
