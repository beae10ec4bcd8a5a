/*
 * Shows the swap (class-move) entries from the shared AppState.Data as a list of cards built in
 * code, and lets the user add, edit or delete them through dialogs. Refresh clears and rebuilds
 * every card from Data.Swaps. It runs on load, on AppState.DataChanged while the page is loaded,
 * and on theme changes. The add, edit and delete handlers only change Data.Swaps and call
 * AppState.Save; none of them calls Refresh, so the list updates only when one of those triggers
 * fires.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

public sealed partial class SwapPage : Page, ICrumbProvider {
    public SwapPage() {
        this.InitializeComponent();
        // Card brushes are made from fixed colors picked by IsDark when the card is built, so they
        // do not follow a theme switch; rebuilding the cards picks up the new palette.
        ActualThemeChanged += (_, _) => Refresh();
    }

    public IReadOnlyList<string> Crumbs() => new[] { "我的", "课程管理", "调课" };
    private AppData Data => AppState.Data;

    /// <summary>
    /// Subscribing on load and unsubscribing on unload keeps the shared event from refreshing a
    /// page that is off screen, and avoids double subscriptions when the page is loaded again.
    /// </summary>
    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { AppState.DataChanged += OnDataChanged; Refresh(); }
    private void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { AppState.DataChanged -= OnDataChanged; }
    private void OnDataChanged() => Refresh();

    private void Refresh() {
        ListPanel.Children.Clear();
        // The empty-state placeholder shows only when there are no entries; otherwise one card is
        // added per entry, in list order.
        EmptyState.Visibility = Data.Swaps.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        foreach (var item in Data.Swaps) ListPanel.Children.Add(CreateCard(item));
    }

    /// <summary>
    /// Builds a two-column grid: a star-width text column and an auto-width column for the Edit and
    /// Delete buttons, wrapped in a rounded bordered card.
    /// </summary>
    private FrameworkElement CreateCard(SwapItem item) {
        var leftStack = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        leftStack.Children.Add(new TextBlock {
            Text = string.IsNullOrWhiteSpace(item.Name) ? "调课安排" : item.Name,
            FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(PrimaryColor),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Source line: short date followed by slot names joined with "、"; for example, slots
        // ["1","2"] give "1、2".
        leftStack.Children.Add(new TextBlock {
            Text = $"原 {SchoolDate.Short(item.SourceDate)} {string.Join("、", item.SourceSlots)}",
            FontSize = 12.5, Foreground = new SolidColorBrush(AccentColor),
        });
        // One line per target; the room is appended in full-width parentheses only when it is not
        // blank.
        foreach (var target in item.Targets) {
            leftStack.Children.Add(new TextBlock {
                Text = $"→ {SchoolDate.Short(target.Date)} {string.Join("、", target.Slots)}" + (string.IsNullOrWhiteSpace(target.Room) ? "" : $"（{target.Room}）"),
                FontSize = 12.5, Foreground = new SolidColorBrush(AccentColor),
            });
        }
        var detail = DetailText(item);
        leftStack.Children.Add(new TextBlock {
            Text = detail, FontSize = 12,
            Foreground = new SolidColorBrush(detail.StartsWith('⚠') ? DangerColor : MutedColor),
            TextWrapping = TextWrapping.Wrap,
        });
        var hint = EffectHint(item);
        // An empty hint means nothing to report, so no line is added. Only the first joined
        // message sets the color, so a warning that follows an information message is shown muted.
        if (hint.Length > 0) {
            leftStack.Children.Add(new TextBlock {
                Text = hint, FontSize = 12,
                Foreground = new SolidColorBrush(hint.StartsWith('⚠') ? DangerColor : MutedColor),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var editBtn = new Button {
            Content = "编辑", Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0), Padding = new Microsoft.UI.Xaml.Thickness(10, 5, 10, 5),
        };
        // Each handler captures this card's item instance, which EditAsync and DeleteAsync use to
        // find the entry by reference.
        editBtn.Click += async (_, _) => await EditAsync(item);
        var deleteBtn = new Button {
            Content = "删除", Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0), Padding = new Microsoft.UI.Xaml.Thickness(10, 5, 10, 5),
        };
        deleteBtn.Click += async (_, _) => await DeleteAsync(item);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(editBtn);
        actions.Children.Add(deleteBtn);

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        leftStack.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 12, 0);
        Grid.SetColumn(leftStack, 0);
        layout.Children.Add(leftStack);
        Grid.SetColumn(actions, 1);
        layout.Children.Add(actions);

        return new Border {
            Padding = new Microsoft.UI.Xaml.Thickness(16, 12, 10, 12),
            Background = new SolidColorBrush(CardColor), BorderBrush = new SolidColorBrush(DividerColor),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Child = layout,
        };
    }

    // 提醒：搬去/搬来的节次在时间表里找不到
    private string DetailText(SwapItem item) {
        // Slot names are matched case-sensitively. An empty timetable is checked first, because
        // otherwise every slot would be reported as missing.
        var slotNames = Data.Slots.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        if (slotNames.Count == 0) return "⚠ 还没有时间表，请先到「时间表」添加节次";
        var missingSource = item.SourceSlots.Where(n => !slotNames.Contains(n)).ToList();
        // Missing target slots are pooled across all targets and de-duplicated. For example, with
        // timetable {"1","2"}, source ["1","3"] and target ["5"], both lists are non-empty and the
        // combined message is returned.
        var missingTarget = item.Targets.SelectMany(t => t.Slots).Where(n => !slotNames.Contains(n)).Distinct().ToList();
        if (missingSource.Count > 0 && missingTarget.Count > 0) return "⚠ 源节次与目标节次在时间表里都不存在";
        if (missingSource.Count > 0) return $"⚠ 源节次「{string.Join("、", missingSource)}」在时间表里不存在";
        if (missingTarget.Count > 0) return $"⚠ 目标节次「{string.Join("、", missingTarget)}」在时间表里不存在";
        return "仅搬动勾选的这几节，当天其余课程不受影响";
    }

    // 该日当前有效课程的提示：来自调课/补课的日期是经之前作用后产生的
    private string EffectHint(SwapItem item) {
        // An unparseable source date suppresses the whole hint, including its warnings.
        if (!SchoolDate.TryParse(item.SourceDate, out var srcDate)) return "";
        var others = Data.Swaps.Where(s => s.Id != item.Id).ToList();
        // Only the first other swap whose target date matches this source date is reported.
        var origin = others.FirstOrDefault(s => s.Targets.Any(t => SchoolDate.TryParse(t.Date, out var d) && d == srcDate));
        var messages = new List<string>();
        if (origin != null && SchoolDate.TryParse(origin.SourceDate, out var origDate)) {
            messages.Add($"该日的课来自调课（{WeekMath.DateLabel(origDate)} 的课），会先搬到这里再继续调整");
        } else {
            // Makeup days are checked only when no swap leads into this date. With no match, the
            // tuple is default, so makeup.m is null.
            var makeup = Data.Holidays.SelectMany(h => h.Makeups.Select(m => (h, m)))
                .FirstOrDefault(x => SchoolDate.TryParse(x.m.Date, out var d) && d == srcDate);
            if (makeup.m != null) {
                // Falls back to a generic label when the makeup's own source date does not parse.
                var origLabel = SchoolDate.TryParse(makeup.m.SourceDate, out var sd) ? WeekMath.DateLabel(sd) : "被补的那一天";
                messages.Add($"该日是补课日（补 {makeup.h.Name} 的课），显示的是 {origLabel} 的课");
            }
        }
        if (!SwapRules.HasSourceCoursesOn(srcDate, item.SourceSlots, Data.Courses, Data.Config, Data.Holidays, Data.Swaps)) {
            messages.Add("⚠ 该日这些节次没有课，调过去也看不到变化");
        }
        // Overlap is found by comparing the raw date strings and any shared slot name. Only the
        // first such entry is named.
        var other = others.FirstOrDefault(o => o.SourceDate == item.SourceDate && o.SourceSlots.Any(n => item.SourceSlots.Contains(n)));
        if (other != null) {
            var otherName = string.IsNullOrWhiteSpace(other.Name) ? "另一条调课" : other.Name;
            messages.Add($"⚠ 与「{otherName}」搬的是同一天的课，可能重复");
        }
        // Messages are joined with a full-width semicolon; an empty list yields an empty string.
        return string.Join("；", messages);
    }

    private async void OnAddSwap(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await ShowAddAsync();

    private async Task ShowAddAsync() {
        // Null asks the dialog for a new entry. XamlRoot must be set for a ContentDialog to show,
        // and the requested theme matches the page.
        var dialog = new SwapEditDialog(null) {
            XamlRoot = this.XamlRoot,
            RequestedTheme = this.ActualTheme,
        };
        var result = await dialog.ShowAsync();
        // Only a Primary result with a non-null Result is saved; cancelling changes nothing.
        if (result == ContentDialogResult.Primary && dialog.Result is { } newItem) {
            Data.Swaps.Add(newItem);
            AppState.Save();
        }
    }

    private async Task EditAsync(SwapItem item) {
        var dialog = new SwapEditDialog(item) {
            XamlRoot = this.XamlRoot,
            RequestedTheme = this.ActualTheme,
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && dialog.Result is { } edited) {
            // Replaces the entry at the original item's position. If that item is no longer in the
            // list, the edited copy is appended instead.
            var idx = Data.Swaps.IndexOf(item);
            if (idx >= 0) Data.Swaps[idx] = edited; else Data.Swaps.Add(edited);
            AppState.Save();
        } else if (result == ContentDialogResult.Secondary) {
            await DeleteAsync(item, confirm: false);
        }
    }

    private async Task DeleteAsync(SwapItem item, bool confirm = true) {
        if (confirm) {
            var confirmDialog = new ContentDialog {
                XamlRoot = this.XamlRoot,
                RequestedTheme = this.ActualTheme,
                Title = "删除调课",
                Content = $"确定删除「{(string.IsNullOrWhiteSpace(item.Name) ? "调课安排" : item.Name)}」吗？该节课将回到它原本的日期与节次。",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            };
            if ((await confirmDialog.ShowAsync()) != ContentDialogResult.Primary) return;
        }
        // Removal is by reference; if the item is already gone, nothing is removed, but the data
        // is still saved.
        Data.Swaps.Remove(item);
        AppState.Save();
    }

    private bool IsDark => ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark;
    /// <summary>
    /// Each color is chosen from the current theme every time it is read; the accent comes from
    /// AppTheme in both themes.
    /// </summary>
    private Windows.UI.Color PrimaryColor => IsDark ? Windows.UI.Color.FromArgb(255, 230, 232, 234) : Windows.UI.Color.FromArgb(255, 51, 51, 51);
    private Windows.UI.Color MutedColor => IsDark ? Windows.UI.Color.FromArgb(255, 155, 164, 173) : Windows.UI.Color.FromArgb(255, 136, 136, 136);
    private Windows.UI.Color AccentColor => AppTheme.Accent;
    private Windows.UI.Color DangerColor => IsDark ? Windows.UI.Color.FromArgb(255, 255, 107, 107) : Windows.UI.Color.FromArgb(255, 217, 58, 58);
    private Windows.UI.Color CardColor => IsDark ? Windows.UI.Color.FromArgb(255, 31, 36, 41) : Windows.UI.Color.FromArgb(255, 255, 255, 255);
    private Windows.UI.Color DividerColor => IsDark ? Windows.UI.Color.FromArgb(255, 42, 47, 52) : Windows.UI.Color.FromArgb(255, 227, 232, 237);
}
