/*
 * Draws a week timetable onto a Canvas by absolute positioning: a header of weekday names and
 * dates, a column of slot names, and course cards. RebuildTable throws away everything on the
 * canvas and redraws it whenever the shown week, the app data, the theme or the viewport size
 * changes. For each day column, CollectColumn gathers the source date's courses, drops slots
 * swapped out and adds courses swapped in, and LayoutDay splits overlapping items into
 * side-by-side lanes. CreateCourseBlock then builds each card, whose detail, edit and delete
 * dialogs change AppState.Data and call AppState.Save.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;
using Color = Windows.UI.Color;

namespace UniversitySchedule.Win.Pages;

// 周课表：Canvas 绝对定位自绘网格 + 课程卡。
public sealed partial class SchedulePage : Page
{
    /// <summary>
    /// Header row height, width of the slot-name column on the left, and the smallest row height;
    /// all layout maths below is built on these.
    /// </summary>
    private const double HeaderH = 54, TimeW = 58, MinRowH = 56;
    /// <summary>
    /// The shown week is stored relative to the current week, not as an absolute number, so zero
    /// always means "this week" even after the real week moves on.
    /// </summary>
    private int _weekOffset;
    /// <summary>
    /// Canvas size used by the last rebuild; -1 makes sure the first size check never matches.
    /// </summary>
    private double _lastW = -1, _lastH = -1;
    /// <summary>
    /// _suppressWeekCombo stops the SelectionChanged raised while the combo box is refilled from
    /// looping back into a redraw; _rebuilding blocks a nested RebuildTable while one is running.
    /// </summary>
    private bool _suppressWeekCombo, _rebuilding;

    public SchedulePage()
    {
        InitializeComponent();
        TableCard.CornerRadius = new CornerRadius(12);
        // Brush colours are read from the theme when elements are created, so a theme change needs
        // a forced full redraw.
        ActualThemeChanged += (_, _) => RebuildTable(true);
    }

    private AppData Data => AppState.Data;
    private int CurrentWeek => WeekMath.CurrentWeek(Data.Config);

    /// <summary>
    /// Clamped to 1..TotalWeeks, with at least 1 as the upper bound; e.g. current week 5 with
    /// offset 20 and 18 weeks shows week 18, and TotalWeeks 0 pins it to 1.
    /// </summary>
    private int DisplayWeek =>
        Math.Clamp(CurrentWeek + _weekOffset, 1, Math.Max(1, Data.Config.TotalWeeks));

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribes only while the page is loaded; OnUnloaded removes the handler so a page out
        // of the tree stops redrawing on data changes.
        AppState.DataChanged += OnDataChanged;
        RefreshAll();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= OnDataChanged;
    private void OnDataChanged() => RefreshAll();

    /// <summary>
    /// Updates the subtitle, the week bar, the table and the visibility of the empty-state and
    /// refresh controls from the current data.
    /// </summary>
    private void RefreshAll()
    {
        var c = Data.Config;
        var subtitle = new List<string>();
        // A blank school name is left out, so the subtitle reads like "18 周 · <range>" instead of
        // starting with a separator.
        if (!string.IsNullOrWhiteSpace(c.School)) subtitle.Add(c.School);
        subtitle.Add($"{c.TotalWeeks} 周");
        subtitle.Add(WeekMath.SemesterRange(c));
        SubtitleText.Text = string.Join(" · ", subtitle);
        RefreshWeekBar();
        RebuildTable(true);
        EmptyState.Visibility = Data.Courses.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The refresh button only appears when the Jw data says it is active.
        RefreshJwButton.Visibility = Data.Jw.Active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Set while a refresh is running; together with the disabled button it keeps a second click
    /// from starting a parallel sync.
    /// </summary>
    private bool _jwRefreshing;

    /// 标题栏「刷新」：从教务系统静默拉取课表，失败时弹窗提示。
    private async void OnRefreshJw(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a sync is already in flight.
        if (_jwRefreshing) return;
        _jwRefreshing = true;
        RefreshJwButton.IsEnabled = false;
        RefreshJwIcon.Visibility = Visibility.Collapsed;
        RefreshJwRing.Visibility = Visibility.Visible;
        RefreshJwRing.IsActive = true;
        try
        {
            // Only the success flag and error text are used; the third tuple value is discarded.
            var (ok, err, _) = await JwSync.RunAsync(Data);
            // Data is saved only on success; on failure the error text is shown in a dialog and
            // nothing is saved.
            if (ok) AppState.Save();
            else
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = "刷新课表失败",
                    Content = err,
                    CloseButtonText = "知道了",
                };
                await dialog.ShowAsync();
            }
        }
        finally
        {
            // The finally block puts the button, icon and progress ring back even if the sync or
            // the dialog throws.
            _jwRefreshing = false;
            RefreshJwButton.IsEnabled = true;
            RefreshJwRing.IsActive = false;
            RefreshJwRing.Visibility = Visibility.Collapsed;
            RefreshJwIcon.Visibility = Visibility.Visible;
        }
    }

    // —— 周次栏 ——

    private void RefreshWeekBar()
    {
        // Rewrites the week title, the date range and the week combo box for DisplayWeek.
        var c = Data.Config;
        int w = DisplayWeek;
        WeekTitleText.Text = WeekMath.WeekLabel(w) + (w == CurrentWeek ? " · 本周" : "");
        var dates = WeekMath.DatesOfWeek(c, w);
        // dates[0] and dates[6] are the first and last of the seven dates of the shown week.
        WeekRangeText.Text = $"{WeekMath.MonthDay(dates[0])} – {WeekMath.MonthDay(dates[6])}";

        // Clearing and refilling the items raises SelectionChanged; the flag makes
        // OnWeekComboChanged ignore those events.
        _suppressWeekCombo = true;
        WeekComboBox.Items.Clear();
        for (int i = 1; i <= c.TotalWeeks; i++) WeekComboBox.Items.Add($"第 {i} 周");
        // Items are 1-based week labels in a 0-based list, so week w sits at index w - 1.
        WeekComboBox.SelectedIndex = w - 1;
        _suppressWeekCombo = false;
    }

    /// <summary>
    /// Moves the shown week by delta, stopping at the first and last week.
    /// </summary>
    private void ShiftWeek(int delta)
    {
        // The clamp is done on the absolute week and then turned back into an offset; e.g. current
        // week 3 and shown week 18 of 18 with delta +1 stays at 18, giving offset 15.
        int target = Math.Clamp(DisplayWeek + delta, 1, Math.Max(1, Data.Config.TotalWeeks));
        _weekOffset = target - CurrentWeek;
        RefreshWeekBar();
        RebuildTable(true);
    }

    private void OnPrevWeek(object sender, RoutedEventArgs e) => ShiftWeek(-1);
    private void OnNextWeek(object sender, RoutedEventArgs e) => ShiftWeek(1);

    private void OnThisWeek(object sender, RoutedEventArgs e)
    {
        // Offset 0 means the current week.
        _weekOffset = 0;
        RefreshWeekBar();
        RebuildTable(true);
    }

    private void OnWeekComboChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the items are cleared, and events during a refill are
        // suppressed.
        if (_suppressWeekCombo || WeekComboBox.SelectedIndex < 0) return;
        // Index i stands for week i + 1, stored as an offset from the current week.
        _weekOffset = WeekComboBox.SelectedIndex + 1 - CurrentWeek;
        RefreshWeekBar();
        RebuildTable(true);
    }

    // —— 表格布局参数 ——

    private void OnTableScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Before the first layout the viewport size can be 0, so the control's actual size is used
        // instead.
        var vw = TableScroll.ViewportWidth > 0 ? TableScroll.ViewportWidth : TableScroll.ActualWidth;
        var vh = TableScroll.ViewportHeight > 0 ? TableScroll.ViewportHeight : TableScroll.ActualHeight;
        // The 24 is taken off first so the width is compared in the same terms RebuildTable stored
        // in _lastW; changes under half a unit are ignored.
        if (Math.Abs(vw - 24 - _lastW) < 0.5 && Math.Abs(vh - _lastH) < 0.5) return;
        RebuildTable();
    }

    /// <summary>
    /// Without force, a redraw is skipped when the usable size is within half a unit of the last
    /// one; theme, week and data changes pass force to redraw anyway.
    /// </summary>
    private void RebuildTable(bool force = false)
    {
        // The IsLoaded check keeps this from drawing before the page is in the visual tree.
        if (_rebuilding || !IsLoaded) return;
        var vw = TableScroll.ViewportWidth > 0 ? TableScroll.ViewportWidth : TableScroll.ActualWidth;
        var vh = TableScroll.ViewportHeight > 0 ? TableScroll.ViewportHeight : TableScroll.ActualHeight;
        // 24 units of the viewport width are held back from the canvas.
        vw -= 24;
        if (vw <= 0) return;
        if (!force && Math.Abs(vw - _lastW) < 0.5 && Math.Abs(vh - _lastH) < 0.5) return;
        // The size is recorded before the empty-slot check, so an empty slot list still counts as
        // drawn at this size.
        _lastW = vw; _lastH = vh;

        _rebuilding = true;
        try
        {
            // The canvas is cleared before the slot check, so with no slots the table is left
            // blank.
            TableCanvas.Children.Clear();
            var slots = Data.Slots;
            if (slots.Count == 0) return;

            // Worked example: usable width 758 gives dayW (758 - 58) / 7 = 100; height 600 with 10
            // slots gives (600 - 54) / 10 = 54.6, raised to 56, so the canvas is 54 + 560 = 614
            // tall and scrolls.
            double dayW = (vw - TimeW) / 7;
            double rowH = Math.Max(MinRowH, (vh - HeaderH) / slots.Count);
            double height = HeaderH + rowH * slots.Count;
            TableCanvas.Width = vw;
            TableCanvas.Height = height;

            // Order matters: later children are drawn on top, so cards cover the grid lines and
            // the header sits under the day labels.
            DrawHeader(vw, dayW);
            DrawGrid(vw, rowH, TimeW);
            DrawCourses(dayW, rowH);
        }
        finally { _rebuilding = false; }
    }

    /// <summary>
    /// Draws the header strip, the 节次 label over the slot column and, for each of the seven days,
    /// the name, date, a highlight behind today and a holiday or makeup colour.
    /// </summary>
    private void DrawHeader(double width, double dayW)
    {
        var header = new Border
        {
            Width = width, Height = HeaderH,
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Background = Brush(IsDark ? Windows.UI.Color.FromArgb(0xFF, 0x23, 0x2A, 0x31)
                : Windows.UI.Color.FromArgb(0xFF, 0xF5, 0xF8, 0xFB)),
            BorderBrush = Brush(ThemeDivider), BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Canvas.SetLeft(header, 0); Canvas.SetTop(header, 0);
        TableCanvas.Children.Add(header);
        TableCanvas.Children.Add(CenterText("节次", 0, 0, TimeW, HeaderH, 10.5, ThemeMuted));

        var dates = WeekMath.DatesOfWeek(Data.Config, DisplayWeek);
        int currentWeek = CurrentWeek;
        // Stays -1 unless the shown week is the current week and contains today, so no column is
        // highlighted otherwise.
        int todayIdx = -1;
        if (DisplayWeek == currentWeek)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            todayIdx = Array.FindIndex(dates, d => d == today);
        }

        for (int i = 0; i < 7; i++)
        {
            double x = TimeW + i * dayW;
            bool isToday = i == todayIdx;
            var hol = HolidayRules.HolidayOn(Data.Holidays, dates[i]);
            var makeup = HolidayRules.MakeupOn(Data.Holidays, dates[i]);
            // A makeup day takes precedence over a holiday on the same date: orange for makeup,
            // the danger colour for a holiday, otherwise the normal text colours.
            Color? tone = makeup != null ? ThemeOrange : hol != null ? ThemeDanger : null;

            if (isToday)
            {
                var pill = new Border
                {
                    Width = Math.Min(dayW - 8, HeaderH), Height = 42,
                    CornerRadius = new CornerRadius(9),
                    Background = Brush(IsDark ? Windows.UI.Color.FromArgb(0xFF, 0x17, 0x2E, 0x40)
                        : Windows.UI.Color.FromArgb(0xFF, 0xE3, 0xF4, 0xFD)),
                };
                Canvas.SetLeft(pill, x + (dayW - pill.Width) / 2); Canvas.SetTop(pill, 6);
                TableCanvas.Children.Add(pill);
            }

            var stack = new StackPanel
            {
                Width = dayW, Height = HeaderH, Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 7, 0, 0),
            };
            stack.Children.Add(new TextBlock
            {
                Text = WeekMath.DayName(i + 1), FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = Brush(tone ?? (isToday ? ThemeAccent : ThemeTextPrimary)),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = WeekMath.MonthDay(dates[i]), FontSize = 10.5,
                Foreground = Brush(tone ?? (isToday ? ThemeAccent : ThemeMuted)),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            Canvas.SetLeft(stack, x); Canvas.SetTop(stack, 0);
            TableCanvas.Children.Add(stack);

            // Makeup days get a tooltip naming the date whose classes they carry, holidays one
            // with the holiday name; ordinary days get none.
            string? note = makeup != null ? "补课日：上 " + SchoolDate.Short(makeup.Value.Makeup.SourceDate) + " 的课"
                : hol != null ? $"{hol.Name}：放假" : null;
            if (note != null) ToolTipService.SetToolTip(stack, note);
        }
    }

    /// <summary>
    /// Draws a divider under every row except the last, and each slot's name and optional time text
    /// in the left column.
    /// </summary>
    private void DrawGrid(double width, double rowH, double timeW)
    {
        var slots = Data.Slots;
        for (int i = 0; i < slots.Count; i++)
        {
            double y = HeaderH + i * rowH;
            if (i < slots.Count - 1)
            {
                var line = new Border
                {
                    Width = width, Height = 1,
                    Background = Brush(ThemeDivider), Opacity = 0.7,
                };
                // The line sits on the last unit row of each row, at y + rowH - 1.
                Canvas.SetLeft(line, 0); Canvas.SetTop(line, y + rowH - 1);
                TableCanvas.Children.Add(line);
            }

            var slotStack = new StackPanel
            {
                Width = timeW, Height = rowH, Spacing = 1,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 10, 0, 0),
            };
            slotStack.Children.Add(new TextBlock
            {
                Text = slots[i].Name, FontSize = 10.5, Foreground = Brush(ThemeTextSecondary),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            if (!string.IsNullOrWhiteSpace(slots[i].TimeText))
            {
                slotStack.Children.Add(new TextBlock
                {
                    Text = slots[i].TimeText, FontSize = 9, Foreground = Brush(ThemeMuted),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            Canvas.SetLeft(slotStack, 0); Canvas.SetTop(slotStack, y);
            TableCanvas.Children.Add(slotStack);
        }
    }

    /// <summary>
    /// One entry for a column: Start and End are inclusive row indices into Data.Slots, and
    /// Incoming marks a course moved in by a swap.
    /// </summary>
    private sealed record DisplayItem(Course Course, int Start, int End, bool Incoming);

    private void DrawCourses(double dayW, double rowH)
    {
        var slots = Data.Slots;
        int week = DisplayWeek;

        // Gives every distinct course name the order of its first appearance in the course list,
        // so one course keeps one colour across days and weeks.
        var allNames = new Dictionary<string, int>(StringComparer.Ordinal);
        int next = 0;
        foreach (var c in Data.Courses)
            if (!allNames.ContainsKey(c.Name)) allNames[c.Name] = next++;

        var dates = WeekMath.DatesOfWeek(Data.Config, week);
        // One entry per shown date naming the date whose timetable that column shows; a null entry
        // leaves the column empty.
        var columns = HolidayRules.ColumnSourceDates(dates, Data.Holidays);
        for (int dayIdx = 0; dayIdx < 7; dayIdx++)
        {
            var source = columns[dayIdx];
            if (source == null) continue;
            var items = CollectColumn(source.Value, dates[dayIdx]);
            if (items.Count == 0) continue;
            foreach (var b in LayoutDay(items))
            {
                // Each card gets an equal share of the column by lane, inset 3 units on each side;
                // e.g. dayW 100 with two lanes gives cards 44 wide, lane 1 starting at column x +
                // 53.
                double innerW = dayW / b.LaneCount;
                double cardW = innerW - 6;
                double cardH = (b.End - b.Start + 1) * rowH - 6;
                // Cards too small to read (under 20 wide or 16 tall) are skipped.
                if (cardW < 20 || cardH < 16) continue;
                double cardX = TimeW + dayIdx * dayW + b.Lane * innerW + 3;
                double cardY = HeaderH + b.Start * rowH + 3;
                // Falls back to 0 when the name is not in the map.
                int colorIndex = allNames.GetValueOrDefault(b.Course.Name);
                var view = CreateCourseBlock(b.Course, cardW, cardH, b.LaneCount > 1, colorIndex, b.Incoming);
                Canvas.SetLeft(view, cardX); Canvas.SetTop(view, cardY);
                TableCanvas.Children.Add(view);
            }
        }
    }

    /// 某天列的展示项：来源日的课（去掉调换出去的节次），加上调换进来的课。
    private List<DisplayItem> CollectColumn(DateOnly sourceDate, DateOnly realDate)
    {
        var slots = Data.Slots;
        var c = Data.Config;
        var result = new List<DisplayItem>();

        // The week comes from the source date, so a makeup day shows the courses of the week it
        // replaces.
        int week = WeekMath.WeekOfDate(c, sourceDate);
        // Dates outside the semester yield no items.
        if (week < 1 || week > c.TotalWeeks) return result;

        int dayOfWeek = SwapRules.DayOfWeekNumber(sourceDate);
        var outSlots = SwapRules.SwappedOutSlots(Data.Swaps, realDate);
        foreach (var course in Data.Courses)
        {
            // Courses whose room is "-" are never placed on the grid.
            if (course.Room == "-") continue;
            if (course.Day != dayOfWeek || week < course.WeekStart || week > course.WeekEnd) continue;
            // Removes the slots that swaps move away from this real date, then splits what is left
            // into runs of consecutive rows.
            var names = SplitSlots(course.Slot).Where(n => !outSlots.Contains(n)).ToList();
            foreach (var run in RunsOf(names, slots))
                result.Add(new DisplayItem(ForDisplay(course, run.Slot, course.Room), run.Start, run.End, false));
        }

        // 调换进来的课。
        foreach (var moved in SwapRules.SwappedInCourses(Data.Swaps, realDate))
        {
            // Unknown slot names are dropped from both sides; a swap with nothing left on either
            // side is ignored.
            var src = moved.SourceSlots.Where(n => slots.Any(s => s.Name == n)).ToList();
            var tgt = moved.TargetSlots.Where(n => slots.Any(s => s.Name == n)).ToList();
            if (src.Count == 0 || tgt.Count == 0) continue;
            // Slots emptied by other swaps on this date; moved courses are not placed into them.
            var otherOut = SwapRules.SwappedOutSlotsExcept(Data.Swaps, realDate, moved.Swap.Id);
            foreach (var course in SwapRules.SourceCoursesOnDate(moved.SourceDate,
                         Data.Courses, c, Data.Holidays, Data.Swaps))
            {
                var courseNames = SplitSlots(course.Slot);
                for (int i = 0; i < src.Count; i++)
                {
                    if (!courseNames.Contains(src[i])) continue;
                    // Source slots pair with target slots by position, and extra source slots land
                    // on the last target; e.g. sources [1,2,3] to targets [5,6] map 1→5, 2→6, 3→6.
                    var dstName = tgt[Math.Min(i, tgt.Count - 1)];
                    if (otherOut.Contains(dstName)) continue;
                    int dstRow = slots.FindIndex(s => s.Name == dstName);
                    if (dstRow < 0) continue;
                    // Skips a second copy of the same course name already on this single row, such
                    // as the 3→6 case above after 2→6.
                    if (result.Any(x => x.Start == dstRow && x.End == dstRow
                        && string.Equals(x.Course.Name, course.Name, StringComparison.Ordinal)))
                        continue;
                    // A non-blank room on the swap overrides the course's own room.
                    string room = string.IsNullOrWhiteSpace(moved.TargetRoom) ? course.Room : moved.TargetRoom.Trim();
                    result.Add(new DisplayItem(ForDisplay(course, dstName, room), dstRow, dstRow, true));
                }
            }
        }
        // Moved-in items are single rows at this point, so merging joins consecutive rows of the
        // same course into one card.
        return MergeAdjacent(result);
    }

    /// <summary>
    /// Walks the items by start then end and folds each into an earlier result that ends on the row
    /// just above it, when Incoming, course Id and room all match.
    /// </summary>
    private static List<DisplayItem> MergeAdjacent(List<DisplayItem> items)
    {
        var result = new List<DisplayItem>();
        foreach (var item in items.OrderBy(x => x.Start).ThenBy(x => x.End))
        {
            int mergeIdx = -1;
            for (int i = result.Count - 1; i >= 0; i--)
            {
                var r = result[i];
                if (r.End + 1 != item.Start || r.Incoming != item.Incoming) continue;
                if (r.Course.Id != item.Course.Id) continue;
                if (!string.Equals(r.Course.Room, item.Course.Room, StringComparison.Ordinal)) continue;
                mergeIdx = i;
                break;
            }
            if (mergeIdx >= 0)
            {
                var r = result[mergeIdx];
                // The merged card spans both rows and lists both slot texts joined by 、; e.g. rows
                // 4 and 5 become one card for rows 4–5.
                result[mergeIdx] = r with
                {
                    End = item.End,
                    Course = ForDisplay(item.Course, r.Course.Slot + "、" + item.Course.Slot, item.Course.Room),
                };
            }
            else result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Writes the display slot and room onto the result of Clone instead of the course passed in.
    /// </summary>
    private static Course ForDisplay(Course course, string slot, string room)
    {
        var c = course.Clone();
        c.Slot = slot;
        c.Room = room;
        return c;
    }

    /// <summary>
    /// Slot text is a 、-separated list; entries are trimmed and empty ones dropped, and null gives
    /// an empty list.
    /// </summary>
    private static List<string> SplitSlots(string slot) =>
        (slot ?? "").Split('、', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// A laid-out item: Lane is its 0-based lane and LaneCount is the number of lanes in its
    /// overlap cluster.
    /// </summary>
    private sealed record Block(Course Course, int Start, int End, int Lane, int LaneCount, bool Incoming);

    /// <summary>
    /// Turns slot names into runs of consecutive rows, each with its names, first and last row, and
    /// joined slot text.
    /// </summary>
    private static List<(IReadOnlyList<string> Names, int Start, int End, string Slot)> RunsOf(
        IReadOnlyList<string> names, IReadOnlyList<SlotItem> slots)
    {
        var rows = new List<(int Row, string Name)>();
        foreach (var n in names)
        {
            int row = -1;
            for (int i = 0; i < slots.Count; i++)
                if (string.Equals(slots[i].Name, n, StringComparison.Ordinal)) { row = i; break; }
            // Names are matched to slots by exact ordinal comparison; unknown names and repeats of
            // a row are dropped.
            if (row >= 0 && !rows.Any(x => x.Row == row)) rows.Add((row, n));
        }
        if (rows.Count == 0)
        {
            // When no name matches exactly, SlotMath.ResolveIndices reads the joined text instead,
            // and everything from its first to its last index becomes one run.
            var idx = SlotMath.ResolveIndices(string.Join("、", names), slots);
            if (idx.Count == 0) return new List<(IReadOnlyList<string>, int, int, string)>();
            int a = idx[0], b = idx[^1];
            var spanned = Enumerable.Range(a, b - a + 1).Select(i => slots[i].Name).ToList();
            return new List<(IReadOnlyList<string>, int, int, string)>
                { (spanned, a, b, string.Join("、", spanned)) };
        }

        var result = new List<(IReadOnlyList<string>, int, int, string)>();
        rows.Sort((a, b) => a.Row.CompareTo(b.Row));
        for (int i = 0; i < rows.Count; i++)
        {
            int start = rows[i].Row;
            var run = new List<string> { rows[i].Name };
            // Extends a run while the next sorted row follows directly; e.g. rows 0, 1 and 3 give
            // the runs 0–1 and 3–3.
            while (i + 1 < rows.Count && rows[i + 1].Row == rows[i].Row + 1) { i++; run.Add(rows[i].Name); }
            int end = rows[i].Row;
            result.Add((run, start, end, string.Join("、", run)));
        }
        return result;
    }

    /// <summary>
    /// Groups items whose row ranges overlap, directly or through a chain, into clusters and gives
    /// each item a lane so that overlapping items sit side by side.
    /// </summary>
    private static List<Block> LayoutDay(List<DisplayItem> items)
    {
        var sorted = items.OrderBy(x => x.Start).ThenBy(x => x.End).ToList();
        var blocks = new List<Block>();
        int i = 0;
        while (i < sorted.Count)
        {
            int last = i;
            int groupEnd = sorted[i].End;
            // The cluster grows while the next item starts at or before the furthest end seen so
            // far.
            while (last + 1 < sorted.Count && sorted[last + 1].Start <= groupEnd)
            {
                last++;
                groupEnd = Math.Max(groupEnd, sorted[last].End);
            }
            var cluster = sorted.GetRange(i, last - i + 1);
            var laneEnds = new List<int>();
            var lanes = new int[cluster.Count];
            for (int k = 0; k < cluster.Count; k++)
            {
                // Each item takes the first lane whose last item ended before it starts; e.g. A
                // 0–1, B 1–2 and C 2–3 go to lanes 0, 1 and 0, giving two lanes.
                int lane = laneEnds.FindIndex(end => end < cluster[k].Start);
                if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(cluster[k].End); }
                else laneEnds[lane] = cluster[k].End;
                lanes[k] = lane;
            }

            // 主课列在左、重修课列在右。
            if (laneEnds.Count > 1)
            {
                // Lanes holding any retake course are moved after the other lanes, keeping their
                // order, so retakes sit on the right.
                var laneHasRetake = new bool[laneEnds.Count];
                for (int k = 0; k < cluster.Count; k++) laneHasRetake[lanes[k]] |= cluster[k].Course.IsRetake;
                var order = Enumerable.Range(0, laneEnds.Count)
                    .OrderBy(l => laneHasRetake[l] ? 1 : 0).ThenBy(l => l).ToList();
                var remap = new int[laneEnds.Count];
                for (int k = 0; k < order.Count; k++) remap[order[k]] = k;
                for (int k = 0; k < cluster.Count; k++) lanes[k] = remap[lanes[k]];
            }

            // Every item in a cluster gets the same LaneCount, so card widths agree within a
            // cluster but can differ between clusters.
            for (int k = 0; k < cluster.Count; k++)
                blocks.Add(new Block(cluster[k].Course, cluster[k].Start, cluster[k].End, lanes[k],
                    laneEnds.Count, cluster[k].Incoming));
            i = last + 1;
        }
        return blocks;
    }

    // —— 课程卡片 ——

    private FrameworkElement CreateCourseBlock(Course course, double w, double h, bool narrow, int colorIndex,
        bool incoming)
    {
        // Colour comes from the course name, its own colour setting and the first-appearance index
        // from DrawCourses.
        var swatch = CoursePalette.Resolve(course.Name, course.Color, colorIndex);
        var bg = Brush(HexColor(swatch.HexBg));
        var fg = Brush(HexColor(swatch.HexFg));
        bool retake = course.IsRetake;
        int badgeCount = (incoming ? 1 : 0) + (retake ? 1 : 0);
        // Each badge takes 14 units plus 3 spacing between badges, so two badges reserve 31 units
        // to the right of the title and it does not run under them.
        double badgeReserve = badgeCount == 0 ? 0 : badgeCount * 14 + (badgeCount - 1) * 3;

        var content = new StackPanel { Spacing = 1 };
        content.Children.Add(new TextBlock
        {
            Text = course.Name, FontSize = narrow ? 11 : 13, FontWeight = FontWeights.SemiBold,
            Foreground = fg, TextWrapping = TextWrapping.Wrap,
            MaxLines = h > 90 ? 3 : 2, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, badgeReserve, 0),
        });
        // The room line only shows on cards taller than 42, the teacher line only on cards taller
        // than 82, and titles get a third line above 90.
        if (h > 42 && !string.IsNullOrWhiteSpace(course.Room))
        {
            content.Children.Add(new TextBlock
            {
                Text = course.Room, FontSize = narrow ? 9.5 : 10.5, Foreground = fg, Opacity = 0.92,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        if (h > 82 && !string.IsNullOrWhiteSpace(course.Teacher))
        {
            content.Children.Add(new TextBlock
            {
                Text = course.Teacher, FontSize = 9.5, Foreground = fg, Opacity = 0.82,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        var inner = new Grid();
        inner.Children.Add(content);
        if (incoming || retake)
        {
            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 3,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            };
            if (incoming) badges.Children.Add(Badge("调", fg, bg));
            if (retake) badges.Children.Add(Badge("重", fg, bg));
            inner.Children.Add(badges);
        }

        var card = new Border
        {
            Width = w, Height = h, Background = bg, CornerRadius = new CornerRadius(8),
        };
        card.Padding = new Thickness(narrow ? 6 : 9, 5, narrow ? 6 : 9, 5);
        card.Child = inner;
        card.Tag = course;
        string tip = $"{course.Name}\n{(string.IsNullOrWhiteSpace(course.Teacher) ? "" : course.Teacher + " · ")}{course.Room}\n" +
                     $"{WeekMath.DayName(course.Day)} {course.Slot} · 第{course.WeekStart}-{course.WeekEnd}周\n" +
                     $"{course.Type} · {course.Credit:0.#} 学分 · {course.Exam}";
        if (retake) tip += " · 重修";
        if (incoming) tip += "\n（调课：从其它日期搬来）";
        ToolTipService.SetToolTip(card, tip);
        // The tap is marked handled before the detail dialog opens.
        card.Tapped += async (_, e) => { e.Handled = true; await ShowDetailAsync(course, swatch); };

        // The detail dialog shows the display copy with its display slot and room, while edit and
        // delete act on the stored course found by Id, or on the copy when no stored course has
        // that Id.
        var stored = Data.Courses.FirstOrDefault(c => c.Id == course.Id) ?? course; // 卡片上是显示用的副本：编辑、删除对存着的那门课
        var flyout = new MenuFlyout();
        var detailItem = new MenuFlyoutItem { Text = "详情" };
        detailItem.Click += async (_, _) => await ShowDetailAsync(course, swatch);
        var editItem = new MenuFlyoutItem { Text = "编辑" };
        editItem.Click += async (_, _) => await EditCourseAsync(stored);
        var deleteItem = new MenuFlyoutItem { Text = "删除" };
        deleteItem.Click += async (_, _) => await DeleteCourseAsync(stored);
        flyout.Items.Add(detailItem);
        flyout.Items.Add(editItem);
        flyout.Items.Add(deleteItem);
        card.ContextFlyout = flyout;
        return card;
    }

    /// <summary>
    /// A small label with the card colours swapped: card foreground as fill and card background as
    /// text.
    /// </summary>
    private static Border Badge(string text, SolidColorBrush fg, SolidColorBrush bg) => new()
    {
        Background = fg, CornerRadius = new CornerRadius(4), MinWidth = 14,
        Padding = new Thickness(3, 0, 3, 1),
        Child = new TextBlock
        {
            Text = text, FontSize = 8.5, FontWeight = FontWeights.SemiBold, Foreground = bg,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        },
    };

    // —— 新增/编辑/删除 ——

    private async void OnAddCourse(object sender, RoutedEventArgs e) => await AddCourseAsync();

    private async Task AddCourseAsync()
    {
        var dialog = new CourseEditDialog(null)
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };
        var result = await dialog.ShowAsync();
        // The course is added only when the dialog closes with the primary button and produced a
        // result.
        if (result == ContentDialogResult.Primary && dialog.Result != null)
        {
            Data.Courses.Add(dialog.Result);
            AppState.Save();
        }
    }

    private async Task ShowDetailAsync(Course course, CourseSwatch swatch)
    {
        var dialog = new CourseDetailDialog(course, swatch)
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Replaces the course in place when it is in the list, otherwise adds the result; the
    /// secondary button deletes it.
    /// </summary>
    private async Task EditCourseAsync(Course course)
    {
        var dialog = new CourseEditDialog(course)
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && dialog.Result != null)
        {
            int idx = Data.Courses.IndexOf(course);
            // Lookup is by IndexOf, so it finds the entry given to the dialog, not just any course
            // with the same data.
            if (idx >= 0) Data.Courses[idx] = dialog.Result;
            else Data.Courses.Add(dialog.Result);
            AppState.Save();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // Secondary = 删除
            await DeleteCourseAsync(course, confirm: false);
        }
    }

    /// <summary>
    /// Asks for confirmation unless called from the edit dialog's delete button, which is taken as
    /// the confirmation already.
    /// </summary>
    private async Task DeleteCourseAsync(Course course, bool confirm = true)
    {
        if (confirm)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                RequestedTheme = ActualTheme,
                Title = "删除课程",
                Content = $"确定删除「{course.Name}」吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
        }
        Data.Courses.Remove(course);
        AppState.Save();
    }

    // —— 绘制辅助 ——

    private bool IsDark => ActualTheme == ElementTheme.Dark;

    private Color ThemeTextPrimary => IsDark ? Windows.UI.Color.FromArgb(255, 0xE6, 0xE8, 0xEA)
        : Windows.UI.Color.FromArgb(255, 0x33, 0x33, 0x33);

    private Color ThemeTextSecondary => IsDark ? Windows.UI.Color.FromArgb(255, 0xC8, 0xCD, 0xD2)
        : Windows.UI.Color.FromArgb(255, 0x55, 0x55, 0x55);

    private Color ThemeMuted => IsDark ? Windows.UI.Color.FromArgb(255, 0x9B, 0xA4, 0xAD)
        : Windows.UI.Color.FromArgb(255, 0x88, 0x88, 0x88);

    private Color ThemeDivider => IsDark ? Windows.UI.Color.FromArgb(255, 0x2A, 0x2F, 0x34)
        : Windows.UI.Color.FromArgb(255, 0xE3, 0xE8, 0xED);

    private Color ThemeAccent => AppTheme.Accent;

    private Color ThemeOrange => IsDark ? Windows.UI.Color.FromArgb(255, 0xF0, 0xA0, 0x50)
        : Windows.UI.Color.FromArgb(255, 0xD9, 0x77, 0x06);

    private Color ThemeDanger => IsDark ? Windows.UI.Color.FromArgb(255, 0xFF, 0x6B, 0x6B)
        : Windows.UI.Color.FromArgb(255, 0xD9, 0x3A, 0x3A);

    private static Microsoft.UI.Xaml.Media.SolidColorBrush Brush(Windows.UI.Color color) => new(color);

    /// <summary>
    /// Reads "#RRGGBB" or "RRGGBB" (leading '#' and surrounding spaces are removed) with alpha
    /// fixed at 255; characters after the sixth are ignored, and fewer than six or non-hex digits
    /// make it throw.
    /// </summary>
    private static Windows.UI.Color HexColor(string hex)
    {
        string h = hex.Trim().TrimStart('#');
        byte r = Convert.ToByte(h[..2], 16);
        byte g = Convert.ToByte(h[2..4], 16);
        byte b = Convert.ToByte(h[4..6], 16);
        return Windows.UI.Color.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// The TextBlock is wrapped in a Grid of the given size so it is centred in that box, and the
    /// Grid is placed at (x, y) on the canvas.
    /// </summary>
    private static FrameworkElement CenterText(string text, double x, double y, double w, double h,
        double size, Windows.UI.Color color)
    {
        var tb = new TextBlock
        {
            Text = text, FontSize = size, Foreground = Brush(color),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var host = new Grid { Width = w, Height = h };
        host.Children.Add(tb);
        Canvas.SetLeft(host, x); Canvas.SetTop(host, y);
        return host;
    }
}
