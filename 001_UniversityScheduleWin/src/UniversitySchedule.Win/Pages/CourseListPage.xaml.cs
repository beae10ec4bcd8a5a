/*
 * Shows the saved courses as a list of cards, one card per distinct course name, and lets the user
 * add, edit or delete whole courses. On load the page subscribes to AppState.DataChanged and calls
 * Refresh, which regroups Data.Courses and rebuilds every card. On unload it unsubscribes. The
 * edit, delete and add handlers change Data.Courses, or the Course objects in it, and then call
 * AppState.Save. They never redraw the list themselves.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Pages;

/// 「课程管理」的卡片列表：每门课一张卡片，点卡片进详情，编辑 / 删除就地操作。
/// 这一版只展示 + 编辑课程属性 + 添加/删除整门课，不碰单个时间段。
public sealed partial class CourseListPage : Page, ICrumbProvider
{
    public CourseListPage() => InitializeComponent();

    public IReadOnlyList<string> Crumbs() => ["我的", "课程管理", "课程安排"];

    /// <summary>
    /// This is read through AppState on every access, so if AppState.Data is replaced, the page
    /// uses the new instance.
    /// </summary>
    private AppData Data => AppState.Data;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // This is paired with the removal in OnUnloaded, so a page that has left the visual tree
        // stops getting refreshed.
        AppState.DataChanged += OnDataChanged;
        // Refresh runs on every load, not only the first, so the list also matches the current
        // data after navigating back.
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= OnDataChanged;

    private void OnDataChanged() => Refresh();

    // ── 按课程名聚合 ──────────────────────────────────────────────────────────

    /// 同一门课可能有多个时间段，这里按课程名合并成一张卡片。
    /// 分组键只用课程名。
    private sealed class CourseGroup(Course first)
    {
        /// <summary>
        /// This holds every record with this name, in Data.Courses order. First is always Items[0],
        /// and it supplies the card's text, colour and the edit dialog's starting values.
        /// </summary>
        public List<Course> Items { get; } = [first];

        public Course First { get; } = first;

        public string Name => First.Name;
    }

    private List<CourseGroup> GroupCourses()
    {
        var groups = new List<CourseGroup>();
        // The comparison is ordinal, so "Math" and "math" become two separate cards.
        var index = new Dictionary<string, CourseGroup>(StringComparer.Ordinal);
        foreach (var course in Data.Courses)
        {
            if (!index.TryGetValue(course.Name, out var group))
            {
                group = new CourseGroup(course);
                index[course.Name] = group;
                // The list keeps first-appearance order, which the dictionary does not guarantee.
                // For example, records A, B, A give card A with two time slots, then card B with
                // one.
                groups.Add(group);
            }
            else
            {
                group.Items.Add(course);
            }
        }
        return groups;
    }

    // ── 渲染 ──────────────────────────────────────────────────────────────────

    private void Refresh()
    {
        // This must clear first, because Refresh runs on every load and data change. Without it,
        // each run would append duplicate cards.
        ListPanel.Children.Clear();

        var groups = GroupCourses();
        // The subtitle counts distinct names and raw records separately. Records named A, B, A
        // give 2 courses and 3 time slots.
        SubtitleText.Text = groups.Count == 0 ? "还没有课程" : $"共 {groups.Count} 门课程 · {Data.Courses.Count} 个时间段";

        if (groups.Count == 0)
        {
            ListPanel.Children.Add(new TextBlock
            {
                Text = "点右上角「添加课程」，或在「我的 → 设置」里导入 Markdown。",
                FontSize = 12,
                Foreground = new SolidColorBrush(MutedColor),
                Margin = new Thickness(2, 8, 0, 0),
            });
            return;
        }

        for (var index = 0; index < groups.Count; index++)
        {
            // The card's position is passed on so that CoursePalette.Resolve can also use it when
            // picking a colour.
            ListPanel.Children.Add(CreateCard(groups[index], index));
        }
    }

    private FrameworkElement CreateCard(CourseGroup group, int index)
    {
        var course = group.First;
        // The colour comes only from the first record's name and Color plus the position. Color
        // values on the group's other records do not affect the card.
        var swatch = CoursePalette.Resolve(course.Name, course.Color, index);

        // 名称：圆角胶囊底，用调色板色。胶囊本身 MaxWidth 限宽，长名称截断而不是把整张卡片撑没。
        var capsule = new Border
        {
            Background = new SolidColorBrush(HexColor(swatch.HexBg)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 380,
            Child = new TextBlock
            {
                Text = group.Name,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(HexColor(swatch.HexFg)),
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };

        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(course.Teacher)) meta.Add(course.Teacher);
        // Credit is always shown, even when it is zero, unlike the optional fields. The "0.#"
        // format keeps at most one decimal: 3 shows as "3" and 3.14 as "3.1".
        meta.Add($"{course.Credit:0.#} 学分");
        if (!string.IsNullOrWhiteSpace(course.Type)) meta.Add(course.Type);
        // 考核方式文本可能较长，列表卡片里截断显示。
        if (!string.IsNullOrWhiteSpace(course.Exam)) meta.Add(course.Exam!);

        var info = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(capsule);
        info.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", meta),
            FontSize = 12,
            Foreground = new SolidColorBrush(BodyColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        info.Children.Add(new TextBlock
        {
            Text = $"{group.Items.Count} 个时间段",
            FontSize = 11,
            Foreground = new SolidColorBrush(AccentColor),
        });

        var editButton = new Button
        {
            Content = "编辑",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        // The handler captures this build's group. A later Refresh creates new groups and new
        // cards, so the captured group always matches its own card.
        editButton.Click += async (_, _) => await EditInfoAsync(group);

        var deleteButton = new Button
        {
            Content = "删除",
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 5, 10, 5),
        };
        deleteButton.Click += async (_, _) => await DeleteGroupAsync(group);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(editButton);
        actions.Children.Add(deleteButton);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0);
        row.Children.Add(info);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);

        var card = new Border
        {
            Padding = new Thickness(14, 12, 10, 12),
            Background = new SolidColorBrush(CardColor),
            BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = row,
        };

        // 整张卡片可点进详情；和编辑/删除两个按钮互不冲突
        // （按钮是可命中元素，Tapped 不会从按钮上冒泡到卡片）。
        card.Tapped += (_, _) => App.Root?.NavigateTo(typeof(CourseDetailPage), group.Name);

        return card;
    }

    // ── 编辑属性（就地改这门课的所有 Course 记录） ──

    private async Task EditInfoAsync(CourseGroup group)
    {
        // The dialog is filled from the first record. XamlRoot must be set for a ContentDialog to
        // show in WinUI 3. Copying ActualTheme makes the dialog match the page's light or dark
        // theme.
        var dialog = new CourseInfoDialog(group.First) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Result is { } info)
        {
            // Every record in the group gets the same attributes, including the name, so a rename
            // moves all its time slots together. Renaming to another course's existing name merges
            // the two into one card on the next grouping. Time-slot fields are not touched.
            foreach (var course in group.Items)
            {
                course.Name = info.Name;
                course.Teacher = info.Teacher;
                course.Credit = info.Credit;
                course.Type = info.Type;
                course.Exam = info.Exam;
                course.ExamType = info.ExamType;
                course.Unit = info.Unit;
                course.Color = info.Color;
            }
            // Saving happens only for the primary button with a non-null result. Cancelling leaves
            // the records unchanged.
            AppState.Save();
        }
    }

    private async Task DeleteGroupAsync(CourseGroup group)
    {
        // DefaultButton is Close, so pressing Enter cancels instead of deleting. The message
        // mentions the slot count only when there is more than one slot.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "删除课程",
            Content = group.Items.Count > 1
                ? $"确定删除「{group.Name}」吗？这门课的 {group.Items.Count} 个时间段会一起删除。"
                : $"确定删除「{group.Name}」吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // This removes exactly the records gathered in the group. Records with other names stay.
        foreach (var course in group.Items.ToList())
        {
            Data.Courses.Remove(course);
        }
        AppState.Save();
    }

    // ── 添加一门新课程 ────────────────────────────────────────────────────────

    private async void OnAddCourse(object sender, RoutedEventArgs e)
    {
        // Passing null opens the dialog for a new course. Its result is added as a single record,
        // which forms a new card, or joins an existing card if the name already exists.
        var dialog = new CourseEditDialog(null) { XamlRoot = XamlRoot, RequestedTheme = ActualTheme };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || dialog.Result is null)
        {
            return;
        }

        Data.Courses.Add(dialog.Result);
        AppState.Save();
    }

    // ── 配色：课程色来自 CoursePalette；亮/暗主题各一套色值 ──
    private bool IsDark => ActualTheme == ElementTheme.Dark;

    /// <summary>
    /// Theme colours are read while Refresh builds the brushes, so a theme switch appears only
    /// after the next Refresh.
    /// </summary>
    private Color BodyColor => IsDark ? Color.FromArgb(255, 194, 200, 206) : Color.FromArgb(255, 102, 102, 102);

    private Color MutedColor => IsDark ? Color.FromArgb(255, 155, 164, 173) : Color.FromArgb(255, 136, 136, 136);

    private Color AccentColor => AppTheme.Accent;

    private Color CardColor => IsDark ? Color.FromArgb(255, 31, 36, 41) : Color.FromArgb(255, 255, 255, 255);

    private Color DividerColor => IsDark ? Color.FromArgb(255, 42, 47, 52) : Color.FromArgb(255, 227, 232, 237);

    /// <summary>
    /// This expects at least six hex digits after an optional '#', read as RRGGBB, with alpha
    /// forced to 255. For example, "#1A2B3C" gives (255, 26, 43, 60). Characters after the sixth
    /// digit are ignored, fewer digits throw ArgumentOutOfRangeException, and non-hex text throws
    /// FormatException.
    /// </summary>
    private static Color HexColor(string hex)
    {
        var trimmed = hex.Trim().TrimStart('#');
        return Color.FromArgb(
            255,
            Convert.ToByte(trimmed[..2], 16),
            Convert.ToByte(trimmed[2..4], 16),
            Convert.ToByte(trimmed[4..6], 16));
    }
}
