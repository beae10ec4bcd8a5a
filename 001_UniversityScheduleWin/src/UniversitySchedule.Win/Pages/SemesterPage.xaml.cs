/*
 * Edits the semester start date, total week count and school name in the shared
 * AppState.Data.Config. OnLoaded copies the config into the controls. OnSaveSemester writes the
 * controls back, persists through AppState.Save and refreshes the hint text.
 */
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace UniversitySchedule.Win.Pages;

/// <summary>编辑页：学期起始与总周数。</summary>
public sealed partial class SemesterPage : Page, ICrumbProvider
{
    public IReadOnlyList<string> Crumbs() => ["我的", "课程管理", "学期"];

    public SemesterPage()
    {
        InitializeComponent();
    }

    AppData Data => AppState.Data;

    void OnLoaded(object sender, RoutedEventArgs e) => Refresh();

    void Refresh()
    {
        var cfg = Data.Config;
        var start = WeekMath.ParseStart(cfg);
        StartDatePicker.Date = new DateTime(start, TimeOnly.MinValue);
        TotalWeeksBox.Value = cfg.TotalWeeks;
        SchoolBox.Text = cfg.School;
        SemesterHint.Text = $"{cfg.TotalWeeks} 周 · {WeekMath.SemesterRange(cfg)}";
    }

    void OnSaveSemester(object sender, RoutedEventArgs e)
    {
        var cfg = Data.Config;
        var picked = StartDatePicker.Date;
        // An unset picker falls back to today, and the time part is dropped so the stored
        // yyyy-MM-dd string holds only the day.
        var date = picked is { } d ? d.Date : DateTime.Today;
        cfg.StartDate = DateOnly.FromDateTime(date).ToString("yyyy-MM-dd");
        var weeks = TotalWeeksBox.Value;
        // An empty number box reports NaN and keeps the old count; otherwise 15.6 rounds to 16,
        // and the clamp then keeps it within 1 to TotalWeeksMax.
        cfg.TotalWeeks = double.IsNaN(weeks) ? cfg.TotalWeeks : (int)Math.Round(weeks);
        cfg.TotalWeeks = Math.Clamp(cfg.TotalWeeks, 1, ScheduleConfig.TotalWeeksMax);
        cfg.School = SchoolBox.Text.Trim();
        AppState.Save();
        SemesterHint.Text = $"已保存 · {cfg.TotalWeeks} 周 · {WeekMath.SemesterRange(cfg)}";
    }
}
