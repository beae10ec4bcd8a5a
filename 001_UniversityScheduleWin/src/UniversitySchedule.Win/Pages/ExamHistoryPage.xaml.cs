/*
 * Shows exams whose parsed start time is already past, newest first, as cards from
 * ExamCardFactory. The list is rebuilt in full on load and on every AppState.DataChanged while the
 * page is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Helpers;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

/// <summary>历史考试：开考时间已过的考试，最近的在前。</summary>
public sealed partial class ExamHistoryPage : Page, ICrumbProvider
{
    public ExamHistoryPage()
    {
        InitializeComponent();
    }

    public IReadOnlyList<string> Crumbs() => ["考试", "历史考试"];

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribing on Loaded and removing on Unloaded matters because DataChanged is static: a
        // handler left attached would keep this page alive and refreshing after navigation away.
        AppState.DataChanged += Refresh;
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => AppState.DataChanged -= Refresh;

    private void Refresh()
    {
        var now = DateTime.Now;
        var past = AppState.Data.Exams
            .Select(exam => (exam, start: ExamCardFactory.ParseExamStart(exam.Time)))
            .Where(x => x.start < now)
            .OrderByDescending(x => x.start)
            .ToList();

        // The subtitle reports the count of past exams, with a separate message when there are
        // none.
        SubtitleText.Text = past.Count == 0 ? "还没有已结束的考试" : $"已考 {past.Count} 场";
        ListPanel.Children.Clear();
        foreach (var (exam, _) in past)
            ListPanel.Children.Add(ExamCardFactory.CreateCard(exam, ActualTheme == ElementTheme.Dark));
    }
}
