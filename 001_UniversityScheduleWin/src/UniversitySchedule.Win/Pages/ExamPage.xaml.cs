/*
 * Shows the exams stored in shared application data as cards and rebuilds the list whenever that
 * data changes. Refresh splits exams into past and upcoming by their parsed start time, sorts the
 * upcoming ones, and collapses all past ones into one row that opens the history page. Add, edit
 * and delete open dialogs, change AppState.Data.Exams and then call AppState.Save. The page itself
 * redraws only through the DataChanged subscription it holds between Loaded and Unloaded.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Helpers;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Pages;

public sealed partial class ExamPage : Page
{
    public ExamPage()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Reads AppState.Data on every access, so the page always works on whatever data object the
    /// shared state currently holds.
    /// </summary>
    private AppData Data => AppState.Data;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Paired with the removal in OnUnloaded so the static event does not keep an unloaded page
        // alive or redraw it off screen.
        AppState.DataChanged += OnDataChanged;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        AppState.DataChanged -= OnDataChanged;
    }

    private void OnDataChanged() => Refresh();

    private void Refresh()
    {
        // Each refresh rebuilds every child from scratch, and clearing first keeps cards from
        // being duplicated.
        ListPanel.Children.Clear();

        SubtitleText.Text = Data.Exams.Count == 0
            ? "记录考试时间与教室"
            : $"共 {Data.Exams.Count} 场考试";

        EmptyState.Visibility = Data.Exams.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshExamButton.Visibility = Data.Jw.Active ? Visibility.Visible : Visibility.Collapsed;

        // Captured once so every exam is judged against the same instant.
        var now = DateTime.Now;
        var upcoming = new List<ExamItem>();
        var skippedHistory = 0;
        foreach (var exam in Data.Exams)
        {
            var start = ExamCardFactory.ParseExamStart(exam.Time);
            // Only a parsed start earlier than now counts as history; an exam whose time cannot be
            // parsed stays in the upcoming list. For example, a start at 09:00 today checked at
            // 10:00 is skipped.
            if (start is { } s && s < now)
            {
                skippedHistory++;
                continue;
            }
            upcoming.Add(exam);
        }

        // Unparseable times sort as DateTime.MaxValue and so end up last. Equal start times fall
        // back to an ordinal Course comparison, which keeps the order the same across refreshes.
        upcoming.Sort((a, b) =>
        {
            var startA = ExamCardFactory.ParseExamStart(a.Time) ?? DateTime.MaxValue;
            var startB = ExamCardFactory.ParseExamStart(b.Time) ?? DateTime.MaxValue;
            var cmp = startA.CompareTo(startB);
            if (cmp == 0) return string.CompareOrdinal(a.Course, b.Course);
            return cmp;
        });

        foreach (var exam in upcoming)
        {
            ListPanel.Children.Add(ExamCardFactory.CreateCard(exam, IsDark));
        }

        if (skippedHistory > 0)
        {
            // Past exams are never drawn as cards here; only their count is shown.
            ListPanel.Children.Add(CreateHistoryEntry(skippedHistory));
        }
        else if (upcoming.Count == 0 && Data.Exams.Count > 0)
        {
            ListPanel.Children.Add(new TextBlock
            {
                Text = "所有考试都已结束",
                Style = (Style)Application.Current.Resources["CaptionText"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            });
        }
    }

    /// <summary>
    /// Builds a four-column row of icon, title, count badge and chevron. The star column takes the
    /// leftover width, which pushes the badge and chevron to the right edge.
    /// </summary>
    private FrameworkElement CreateHistoryEntry(int count)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new FontIcon
        {
            Glyph = "\uE81C",
            FontSize = 16,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136)),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            Text = "显示历史考试",
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 102, 102, 102)),
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        var badge = new TextBlock
        {
            Text = $"已考 {count} 场",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136))
        };
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);

        var chevron = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 136, 136, 136)),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 3);
        grid.Children.Add(chevron);

        var border = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
            CornerRadius = new CornerRadius(12),
            Child = grid
        };
        // Pressing anywhere on the row navigates to the history page; if App.Root is null, nothing
        // happens.
        border.PointerPressed += (_, _) =>
        {
            App.Root?.NavigateTo(typeof(ExamHistoryPage));
        };
        return border;
    }

    /// <summary>
    /// Set while a sync is awaiting so repeated clicks cannot start a second one.
    /// </summary>
    private bool _refreshingExam;

    private async void OnRefreshExam(object sender, RoutedEventArgs e)
    {
        if (_refreshingExam) return;
        _refreshingExam = true;
        RefreshExamButton.IsEnabled = false;
        RefreshExamIcon.Visibility = Visibility.Collapsed;
        RefreshExamRing.Visibility = Visibility.Visible;
        RefreshExamRing.IsActive = true;
        try
        {
            // Only a successful sync is saved; the third tuple element is ignored.
            var (success, message, _) = await JwSync.RunExamsAsync(Data);
            if (success)
            {
                AppState.Save();
            }
            else
            {
                // On failure the data is not saved, and the returned message is shown as the
                // dialog content.
                var dlg = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = "刷新考试失败",
                    Content = message,
                    CloseButtonText = "知道了"
                };
                await dlg.ShowAsync();
            }
        }
        finally
        {
            // Runs even if RunExamsAsync throws, so the button and icon are always restored.
            _refreshingExam = false;
            RefreshExamButton.IsEnabled = true;
            RefreshExamRing.IsActive = false;
            RefreshExamRing.Visibility = Visibility.Collapsed;
            RefreshExamIcon.Visibility = Visibility.Visible;
        }
    }

    private async void OnAddExam(object sender, RoutedEventArgs e)
    {
        var dialog = new ExamEditDialog(null)
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme
        };

        var result = await dialog.ShowAsync();
        // Needs both the primary button and a non-null Result; cancelling leaves the data
        // untouched.
        if (result == ContentDialogResult.Primary && dialog.Result is { } exam)
        {
            Data.Exams.Add(exam);
            AppState.Save();
        }
    }

    /// <summary>
    /// Static so other pages can call it, with the dialog attached to the host page's XamlRoot and
    /// theme.
    /// </summary>
    internal static async Task EditExamAsync(ExamItem exam, Page host)
    {
        var dialog = new ExamEditDialog(exam)
        {
            XamlRoot = host.XamlRoot,
            RequestedTheme = host.ActualTheme
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary && dialog.Result is { } updated)
        {
            // If IndexOf does not find the original, the edited exam is appended instead of being
            // dropped.
            var index = AppState.Data.Exams.IndexOf(exam);
            if (index >= 0)
            {
                AppState.Data.Exams[index] = updated;
            }
            else
            {
                AppState.Data.Exams.Add(updated);
            }
            AppState.Save();
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // The secondary button of the edit dialog deletes immediately, without a second
            // confirmation.
            await DeleteExamAsync(exam, host, confirm: false);
        }
    }

    internal static async Task DeleteExamAsync(ExamItem exam, Page host, bool confirm = true)
    {
        if (confirm)
        {
            var confirmation = new ContentDialog
            {
                XamlRoot = host.XamlRoot,
                RequestedTheme = host.ActualTheme,
                Title = "删除考试",
                Content = $"确定删除「{exam.Course}」吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close
            };

            var confirmResult = await confirmation.ShowAsync();
            if (confirmResult != ContentDialogResult.Primary)
            {
                return;
            }
        }

        // Save is called even when the exam was not in the list.
        AppState.Data.Exams.Remove(exam);
        AppState.Save();
    }

    /// <summary>
    /// Read at refresh time and passed into each card; cards built earlier keep the theme they were
    /// created with.
    /// </summary>
    private bool IsDark => ActualTheme == ElementTheme.Dark;
}
