/*
 * Shows every timetable entry that shares one course name, sorted by weekday and period, and lets
 * the user add, edit or delete those entries. The name comes in as the navigation parameter, and
 * each Refresh rebuilds the header and the card list from AppState.Data. Changes are written to
 * the shared Course list and then saved through AppState.Save. The page listens to
 * AppState.DataChanged only while it is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Pages;

public sealed partial class CourseDetailPage : Page, ICrumbProvider
{
    /// <summary>
    /// Blank until a string navigation parameter arrives, which makes Items match only courses with
    /// an empty name.
    /// </summary>
    private string _courseName = "";

    public CourseDetailPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Always four entries; the last falls back to a generic label when the course name is blank.
    /// </summary>
    public IReadOnlyList<string> Crumbs() =>
        new[] { "我的", "课程管理", "课程安排", string.IsNullOrWhiteSpace(_courseName) ? "课程" : _courseName };

    private AppData Data => AppState.Data;

    /// <summary>
    /// Matching is ordinal, so it is case- and accent-sensitive. The list is re-filtered on every
    /// access, so it reflects adds and removes made since the last call.
    /// </summary>
    private List<Course> Items => Data.Courses.Where(c => string.Equals(c.Name, _courseName, StringComparison.Ordinal)).ToList();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A non-string parameter leaves the previous name in place.
        if (e.Parameter is string name)
        {
            _courseName = name;
        }

        Refresh();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the unsubscribe in OnUnloaded, so a page that has left the visual tree stops
        // rebuilding on data changes.
        AppState.DataChanged += OnDataChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AppState.DataChanged -= OnDataChanged;
    }

    private void OnDataChanged()
    {
        Refresh();
    }

    private void Refresh()
    {
        // Sorts by Day, then by the entry's first resolved period. Entries whose Slot resolves to
        // nothing sort last within their day.
        var rows = Items
            .OrderBy(c => c.Day)
            .ThenBy(c => SlotOrder(c))
            .ToList();

        var first = rows.FirstOrDefault();
        // The header uses only the first sorted entry, so the other entries' teacher, credit and
        // type are not shown. Blank parts are dropped before joining, so no stray separators
        // appear. Credit 2 prints as "2" and 2.5 as "2.5".
        MetaText.Text = first == null
            ? ""
            : string.Join(" · ", new[]
            {
                string.IsNullOrWhiteSpace(first.Teacher) ? "" : first.Teacher,
                $"{first.Credit:0.#} 学分",
                first.Type,
                first.Exam,
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

        UnitText.Text = first == null || string.IsNullOrWhiteSpace(first.Unit) ? "" : first.Unit;
        UnitText.Visibility = string.IsNullOrWhiteSpace(UnitText.Text) ? Visibility.Collapsed : Visibility.Visible;

        // New entries need at least one defined period to choose from, so the add button stays off
        // while Data.Slots is empty.
        AddSlotButton.IsEnabled = Data.Slots.Count > 0;

        ListPanel.Children.Clear();
        // The empty-state text depends on whether periods exist: with none, it points the user to
        // set them up first.
        if (rows.Count == 0)
        {
            ListPanel.Children.Add(new TextBlock
            {
                Text = Data.Slots.Count == 0
                    ? "还没有作息表，请先到「课程管理 → 时间表」添加节次，再来添加时间段。"
                    : "这门课还没有时间段，点右上角「添加时间段」补上。",
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 8, 0, 0),
            });
            return;
        }

        foreach (var course in rows)
        {
            ListPanel.Children.Add(CreateSlotCard(course));
        }
    }

    private int SlotOrder(Course course)
    {
        var idx = SlotMath.ResolveIndices(course.Slot, Data.Slots);
        // Returns int.MaxValue when nothing resolves, which pushes such entries behind all
        // resolved ones.
        return idx.Count > 0 ? idx[0] : int.MaxValue;
    }

    private FrameworkElement CreateSlotCard(Course course)
    {
        var left = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = WeekMath.DayName(course.Day) + "  " + course.Slot,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(PrimaryColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        left.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(course.Room) || course.Room == "-" ? "未安排教室" : course.Room,
            FontSize = 12,
            Foreground = new SolidColorBrush(BodyColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        left.Children.Add(new TextBlock
        {
            Text = course.WeekStart == course.WeekEnd
                ? $"第 {course.WeekStart} 周"
                : $"第 {course.WeekStart}~{course.WeekEnd} 周",
            FontSize = 11,
            Foreground = new SolidColorBrush(MutedColor),
        });

        var edit = new Button
        {
            Content = "编辑",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        // The handlers capture this exact Course instance, so edit and delete act on that object
        // rather than looking it up again.
        edit.Click += async (_, _) => await EditSlotAsync(course);

        var del = new Button
        {
            Content = "删除",
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        del.Click += async (_, _) => await DeleteSlotAsync(course);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actions.Children.Add(edit);
        actions.Children.Add(del);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(left, 0);
        inner.Children.Add(left);
        Grid.SetColumn(actions, 1);
        inner.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(14, 12, 10, 12),
            Background = new SolidColorBrush(CardColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = inner,
        };
    }

    private async void OnAddSlot(object sender, RoutedEventArgs e)
    {
        // 用这门课已有的时间段当作"复制时间段"的模板
        var template = Items.FirstOrDefault();
        // Passing an existing entry as the second argument lets the dialog copy its time fields;
        // it is null when the course has no entries yet.
        var dlg = new TimeSlotDialog(null, template) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        var result = await dlg.ShowAsync();
        // Cancelling, or confirming without a result, changes nothing.
        if (result != ContentDialogResult.Primary || dlg.Result == null)
        {
            return;
        }

        // Shared course fields come from the template. Defaults apply only when the course has no
        // entries at all, for example a credit of 2.
        Data.Courses.Add(new Course
        {
            Name = _courseName,
            Teacher = template?.Teacher ?? "",
            Credit = template?.Credit ?? 2,
            Type = template?.Type ?? "必修",
            Exam = template?.Exam ?? "考查",
            ExamType = template?.ExamType ?? "",
            Unit = template?.Unit ?? "",
            Color = template?.Color ?? "auto",
            Day = dlg.Result.Day,
            Slot = dlg.Result.Slot,
            WeekStart = dlg.Result.WeekStart,
            WeekEnd = dlg.Result.WeekEnd,
            Room = dlg.Result.Room,
        });
        AppState.Save();
    }

    private async Task EditSlotAsync(Course course)
    {
        var dlg = new TimeSlotDialog(course, null) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        var result = await dlg.ShowAsync();
        if (result != ContentDialogResult.Primary || dlg.Result == null)
        {
            return;
        }

        // Only the time and room fields change; teacher, credit and the other shared fields keep
        // their current values.
        course.Day = dlg.Result.Day;
        course.Slot = dlg.Result.Slot;
        course.WeekStart = dlg.Result.WeekStart;
        course.WeekEnd = dlg.Result.WeekEnd;
        course.Room = dlg.Result.Room;
        AppState.Save();
    }

    private async Task DeleteSlotAsync(Course course)
    {
        // The default button is the close button, so pressing Enter cancels instead of deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "删除时间段",
            Content = $"确定删除「{WeekMath.DayName(course.Day)} {course.Slot}」这个时间段吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        Data.Courses.Remove(course);
        AppState.Save();

        // After the last entry for this name is removed, the page has nothing left to show, so it
        // navigates back. If App.Root is null, the page stays open.
        if (Items.Count == 0)
        {
            App.Root?.GoBack();
        }
    }

    // ----- 主题色 -----
    private bool IsDark => ActualTheme == ElementTheme.Dark;
    /// <summary>
    /// The theme colours are read when each brush is built, so a theme switch only appears after
    /// the next Refresh recreates the cards.
    /// </summary>
    private Color PrimaryColor => IsDark ? Color.FromArgb(255, 230, 232, 234) : Color.FromArgb(255, 51, 51, 51);
    private Color BodyColor => IsDark ? Color.FromArgb(255, 194, 200, 206) : Color.FromArgb(255, 102, 102, 102);
    private Color MutedColor => IsDark ? Color.FromArgb(255, 155, 164, 173) : Color.FromArgb(255, 136, 136, 136);
    private Color CardColor => IsDark ? Color.FromArgb(255, 31, 36, 41) : Color.FromArgb(255, 255, 255, 255);
    private Color DividerColor => IsDark ? Color.FromArgb(255, 42, 47, 52) : Color.FromArgb(255, 227, 232, 237);
}
