/*
 * Creates or edits a holiday: a days-off range plus any number of makeup rows. Each row pairs a
 * makeup day with the day whose classes it replays. The _makeups list is the single source for
 * those rows: every add or remove changes the list, then RebuildMakeups redraws the panel from it.
 * Stored dates are parsed into the pickers on open. On OK the inputs are validated and written
 * back as year-month-day strings in a new HolidayItem.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;

namespace UniversitySchedule.Win.Dialogs;

public sealed partial class HolidayEditDialog : ContentDialog
{
    // 编辑时保留原 Id。
    private readonly HolidayItem? _original;
    /// <summary>
    /// Row editors in display order; the panel's children are rebuilt from this list and never
    /// edited directly.
    /// </summary>
    private readonly List<MakeupEditor> _makeups = new();

    public HolidayItem? Result { get; private set; }

    public HolidayEditDialog(HolidayItem? item)
    {
        InitializeComponent();
        _original = item;
        Title = item is null ? "添加节假日" : "编辑节假日";
        SecondaryButtonText = item is null ? "" : "删除";
        if (item is not null)
        {
            NameBox.Text = item.Name;
            // A date that fails to parse leaves its picker empty rather than failing the dialog.
            if (SchoolDate.TryParse(item.OffStart, out var start))
            {
                StartPicker.Date = ToOffset(start);
            }
            if (SchoolDate.TryParse(item.OffEnd, out var end))
            {
                EndPicker.Date = ToOffset(end);
            }
            foreach (var makeup in item.Makeups)
            {
                var editor = CreateEditor();
                if (SchoolDate.TryParse(makeup.Date, out var makeupDate))
                {
                    editor.Date.Date = ToOffset(makeupDate);
                }
                if (SchoolDate.TryParse(makeup.SourceDate, out var sourceDate))
                {
                    editor.Source.Date = ToOffset(sourceDate);
                }
                // A makeup with an unparsable date still gets a row, so saving then requires
                // choosing that date or deleting the row.
                _makeups.Add(editor);
            }
        }
        RebuildMakeups();
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    private MakeupEditor CreateEditor()
    {
        var date = new CalendarDatePicker
        {
            Header = "补课日",
            PlaceholderText = "选择日期",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
        };
        var source = new CalendarDatePicker
        {
            Header = "补哪天的课",
            PlaceholderText = "选择日期",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
        };
        var dates = new Grid { ColumnSpacing = 10 };
        dates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(date, 0);
        dates.Children.Add(date);
        Grid.SetColumn(source, 1);
        dates.Children.Add(source);

        MakeupEditor editor = new() { Date = date, Source = source };

        var remove = new Button
        {
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        ToolTipService.SetToolTip(remove, "删除这条补课");
        // The handler captures this editor, so it removes exactly its own row and then redraws the
        // rest.
        remove.Click += (_, _) =>
        {
            _makeups.Remove(editor);
            RebuildMakeups();
        };

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dates, 0);
        row.Children.Add(dates);
        Grid.SetColumn(remove, 1);
        row.Children.Add(remove);

        // TintColor is read once here, so a row keeps the background of the theme that was active
        // when it was created.
        editor.Root = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(TintColor),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 8, 10),
            Child = row,
        };
        return editor;
    }

    private void OnAddMakeup(object sender, RoutedEventArgs e)
    {
        _makeups.Add(CreateEditor());
        RebuildMakeups();
    }

    /// <summary>
    /// Clears and re-adds every row, so the panel order matches _makeups. With no rows, a hint says
    /// the holiday has days off but no makeup days.
    /// </summary>
    private void RebuildMakeups()
    {
        MakeupPanel.Children.Clear();
        foreach (var editor in _makeups)
        {
            MakeupPanel.Children.Add(editor.Root);
        }
        if (_makeups.Count == 0)
        {
            MakeupPanel.Children.Add(new TextBlock
            {
                Text = "没有补课日：这个假期只放假，不调休。",
                FontSize = 12,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(MutedColor),
                Margin = new Thickness(2, 0, 0, 0),
            });
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        string name = NameBox.Text.Trim();
        if (name.Length == 0) { Fail(args, "请填写节假日名称。"); return; }
        if (StartPicker.Date is not { } start) { Fail(args, "请选择放假开始日期。"); return; }
        // An empty end date makes a one-day holiday ending on the start day. Only the date parts
        // are compared, so the time of day cannot trip the check.
        var end = EndPicker.Date ?? start;
        if (end.Date < start.Date) { Fail(args, "放假结束不能早于开始。"); return; }

        var makeups = new List<HolidayMakeup>();
        foreach (var editor in _makeups)
        {
            // Any row missing either date rejects the whole save; half-filled rows are never
            // silently dropped.
            if (editor.Date.Date is not { } date || editor.Source.Date is not { } source)
            {
                Fail(args, "补课日和补哪天的课都要选好，或删掉这条补课。");
                return;
            }
            // The format writes a four-digit year and a two-digit month and day, the same shape as
            // the pickers' DateFormat.
            makeups.Add(new HolidayMakeup { Date = date.ToString("yyyy-MM-dd"), SourceDate = source.ToString("yyyy-MM-dd") });
        }

        // Result is set only after every check passes. Editing reuses the original Id, and a new
        // item gets a fresh GUID.
        Result = new HolidayItem
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            OffStart = start.ToString("yyyy-MM-dd"),
            OffEnd = end.ToString("yyyy-MM-dd"),
            Makeups = makeups,
        };
    }

    private void Fail(ContentDialogButtonClickEventArgs args, string message)
    {
        // Cancel keeps the dialog open with the inputs intact.
        args.Cancel = true;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>把日期按当地年月日包在一个偏移为 0 的时刻里，交给 CalendarDatePicker。</summary>
    private static DateTimeOffset ToOffset(DateOnly date)
    {
        return new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
    }

    /// <summary>
    /// These colours follow the dialog's current theme each time they are read.
    /// </summary>
    private bool IsDark => ActualTheme == ElementTheme.Dark;
    private Windows.UI.Color TintColor => IsDark ? Windows.UI.Color.FromArgb(255, 38, 44, 51) : Windows.UI.Color.FromArgb(255, 245, 247, 250);
    private Windows.UI.Color MutedColor => IsDark ? Windows.UI.Color.FromArgb(255, 155, 164, 173) : Windows.UI.Color.FromArgb(255, 136, 136, 136);

    /// <summary>
    /// Groups a row's two pickers with the Border that shows them. CreateEditor assigns all three
    /// fields before the editor is used.
    /// </summary>
    private sealed class MakeupEditor
    {
        public CalendarDatePicker Date = null!;
        public CalendarDatePicker Source = null!;
        public Border Root = null!;
    }
}
