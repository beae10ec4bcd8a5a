/*
 * Builds the exam cards shared by the exam list and the exam history, and reads the exam start
 * time those pages sort and filter by. ParseExamStart pulls the first date and the first clock
 * after it out of the free-text Time field. CreateCard uses that start for the countdown badge.
 * Edit and delete actions go through ExamPage with whichever Page currently hosts the card, looked
 * up when the action fires.
 */
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Pages;
using UniversitySchedule.Win.Platform;
using Windows.UI;

namespace UniversitySchedule.Win.Helpers;

/// <summary>考试卡片：课程、时间、考场和倒计时；点按编辑，右键菜单编辑或删除。考试页和历史考试页共用。</summary>
public static partial class ExamCardFactory
{
    /// <summary>"2027-01-08 09:00-11:00" → 2027-01-08 09:00；只有日期时取当天零点，读不出日期为 null。</summary>
    public static DateTime? ParseExamStart(string time)
    {
        // A null time is treated as an empty string, so callers can pass ExamItem.Time unchecked.
        var text = SchoolDate.NormalizeText(time ?? "");
        var date = DatePart().Match(text);
        if (!date.Success || !SchoolDate.TryParse(date.Value, out var day)) return null;
        // The clock search starts right after the date, so for a range the first clock following
        // the date wins.
        var clock = ClockPart().Match(text, date.Index + date.Length);
        // Worked example: "2027-01-08 09:00-11:00" gives date "2027-01-08" and clock "09:00", so
        // the result is 2027-01-08 09:00. With "2027-01-08" alone there is no clock and the result
        // is midnight of that day.
        return day.ToDateTime(clock.Success && ReminderMath.TryParseTime(clock.Value, out var t) ? t : TimeOnly.MinValue);
    }

    public static FrameworkElement CreateCard(ExamItem exam, bool dark)
    {
        var primary = dark ? Color.FromArgb(255, 230, 232, 234) : Color.FromArgb(255, 51, 51, 51);
        var muted = dark ? Color.FromArgb(255, 155, 164, 173) : Color.FromArgb(255, 136, 136, 136);

        var info = new StackPanel { Spacing = 4 };
        info.Children.Add(new TextBlock
        {
            Text = exam.Course,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(primary),
        });
        // Time and room lines are optional: a blank value drops the whole icon-and-text line, so
        // an exam without a room shows only its time.
        foreach (var (glyph, text) in new[] { ("\uE823", exam.Time), ("\uE707", exam.Room) })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            line.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12, Foreground = new SolidColorBrush(muted) });
            line.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = new SolidColorBrush(muted) });
            info.Children.Add(line);
        }

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(info);
        // The countdown text is computed once here and does not tick; it changes only when the
        // page rebuilds its cards.
        var badge = new TextBlock
        {
            Text = CountdownText(ParseExamStart(exam.Time)),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(AppTheme.Accent),
        };
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        var card = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(dark ? Color.FromArgb(255, 31, 36, 41) : Color.FromArgb(255, 255, 255, 255)),
            Child = grid,
        };

        var edit = new MenuFlyoutItem { Text = "编辑" };
        var delete = new MenuFlyoutItem { Text = "删除" };
        // The host page is resolved at click time, not when the card is built, because a new card
        // is not yet in the visual tree; if the card has been detached, the handler does nothing.
        edit.Click += async (_, _) => { if (HostOf(card) is { } page) await ExamPage.EditExamAsync(exam, page); };
        delete.Click += async (_, _) => { if (HostOf(card) is { } page) await ExamPage.DeleteExamAsync(exam, page); };
        card.ContextFlyout = new MenuFlyout { Items = { edit, delete } };
        card.Tapped += async (_, _) => { if (HostOf(card) is { } page) await ExamPage.EditExamAsync(exam, page); };
        return card;
    }

    /// <summary>今天 / 明天 / N 天后 / 已结束；时间读不出时不显示。</summary>
    private static string CountdownText(DateTime? start)
    {
        if (start is not { } s) return "";
        // Days are counted by calendar date, not by elapsed hours, so 23:00 tonight to 08:00
        // tomorrow is 1 day.
        var days = DateOnly.FromDateTime(s).DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber;
        // The past check runs before the day count, so an exam that began at 09:00 today reads 已结束
        // at 10:00 rather than 今天. Two days ahead gives "2 天后".
        return s < DateTime.Now ? "已结束" : days switch { 0 => "今天", 1 => "明天", _ => $"{days} 天后" };
    }

    private static Page? HostOf(DependencyObject element)
    {
        // Walks visual-tree parents from the card upward and returns the first Page; null means
        // the card is not attached under a page.
        for (var node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is Page page) return page;
        return null;
    }

    /// <summary>
    /// Accepts -, /, . or 年/月 as separators, with optional spaces and 1–2 digit month and day, so
    /// "2027/1/8" and "2027年1月8日" both match.
    /// </summary>
    [GeneratedRegex(@"\d{4}\s*[-/.年]\s*\d{1,2}\s*[-/.月]\s*\d{1,2}")]
    private static partial Regex DatePart();

    [GeneratedRegex(@"\d{1,2}\s*:\s*\d{2}")]
    private static partial Regex ClockPart();
}
