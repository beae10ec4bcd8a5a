using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Dialogs;

/// <summary>编辑课程的一个时间段：星期、节次、周次、教室。</summary>
public sealed partial class TimeSlotDialog : ContentDialog
{
    /// <summary>
    /// App data is read once when the dialog is created.
    /// </summary>
    private readonly AppData _data = AppState.Data;

    /// <summary>主按钮校验通过后的时间段（Day、Slot、WeekStart、WeekEnd、Room）；否则为 <c>null</c>。</summary>
    public Course? Result { get; private set; }

    /// <param name="course">要编辑的时间段；新建时为 null。</param>
    /// <param name="template">新建时预填的已有时间段，可为 null。</param>
    public TimeSlotDialog(Course? course, Course? template)
    {
        InitializeComponent();
        Title = course is null ? "添加时间段" : "编辑时间段";
        for (int day = 1; day <= 7; day++) DayBox.Items.Add(WeekMath.DayName(day));
        foreach (var s in _data.Slots)
        {
            StartSlotBox.Items.Add(s.Name);
            EndSlotBox.Items.Add(s.Name);
        }

        // The edited course takes precedence over the template. With neither, the defaults are the
        // first day, the first slot, weeks 1..TotalWeeks, and an empty room.
        var source = course ?? template;
        DayBox.SelectedIndex = Math.Clamp((source?.Day ?? 1) - 1, 0, 6);
        // An empty slot string resolves to no indices, so the first slot is preselected.
        var indices = SlotMath.ResolveIndices(source?.Slot ?? "", _data.Slots);
        if (indices.Count > 0)
        {
            StartSlotBox.SelectedIndex = indices[0];
            EndSlotBox.SelectedIndex = indices[^1];
        }
        else if (_data.Slots.Count > 0)
        {
            StartSlotBox.SelectedIndex = EndSlotBox.SelectedIndex = 0;
        }
        WeekStartBox.Value = source?.WeekStart ?? 1;
        WeekEndBox.Value = source?.WeekEnd ?? _data.Config.TotalWeeks;
        RoomBox.Text = source?.Room ?? "";
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        if (_data.Slots.Count == 0) { Fail(args, "还没有作息表，请先到「课程管理 → 时间表」添加节次。"); return; }

        var start = StartSlotBox.SelectedIndex;
        var end = EndSlotBox.SelectedIndex;
        if (start < 0 || end < 0) { Fail(args, "请选择节次。"); return; }
        if (end < start) (start, end) = (end, start);   // 反序选时自动对调

        // Same clamping as the course editor. The floor of 1 keeps Clamp's min ≤ max.
        int totalWeeks = Math.Max(1, _data.Config.TotalWeeks);
        int weekStart = Math.Clamp(ToInt(WeekStartBox.Value, 1), 1, totalWeeks);
        int weekEnd = Math.Clamp(ToInt(WeekEndBox.Value, totalWeeks), weekStart, totalWeeks);

        // Only these five fields are filled; every other Course field keeps its default.
        Result = new Course
        {
            Day = DayBox.SelectedIndex + 1,
            Slot = SlotMath.BuildSlotString(start, end, _data.Slots),
            WeekStart = weekStart,
            WeekEnd = weekEnd,
            Room = RoomBox.Text.Trim(),
        };
    }

    private void Fail(ContentDialogButtonClickEventArgs args, string message)
    {
        args.Cancel = true;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// NaN or infinity maps to the fallback; otherwise rounds half to even.
    /// </summary>
    private static int ToInt(double value, int fallback) =>
        double.IsNaN(value) || double.IsInfinity(value) ? fallback : (int)Math.Round(value);
}
