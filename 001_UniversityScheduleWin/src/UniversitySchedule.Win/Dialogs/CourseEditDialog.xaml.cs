/*
 * Adds or edits a course in a dialog. The constructor fills the choice lists from the shared
 * `AppState` data, then loads either defaults or the given course. Selections are indices into
 * those lists, so the lists must be built before filling. The primary-button handler validates the
 * input; on failure it keeps the dialog open with an inline error, otherwise it stores a new
 * `Course` in `Result`.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Dialogs;

public sealed partial class CourseEditDialog : ContentDialog
{
    /// <summary>主按钮校验通过后生成的课程；否则为 <c>null</c>。</summary>
    public Course? Result { get; private set; }

    /// <summary>
    /// A null value means a new course is being added; when editing, its Id and Unit are carried
    /// into the result.
    /// </summary>
    private readonly Course? _original;
    private readonly AppData _data;

    public CourseEditDialog(Course? course)
    {
        InitializeComponent();
        _original = course;
        // The slot combo items are added in `_data.Slots` order, so a selected index is also an
        // index into that list.
        _data = AppState.Data;

        Title = course is null ? "添加课程" : "编辑课程";
        // An empty secondary text hides the delete button when adding.
        SecondaryButtonText = course is null ? string.Empty : "删除";
        BuildChoices();

        if (course is null) FillDefaults();
        else FillFrom(course);

        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    /// <summary>填充星期、课程类型、节次下拉框。</summary>
    private void BuildChoices()
    {
        // Combo index 0..6 corresponds to day 1..7; `FillFrom` subtracts one and the result adds
        // it back.
        for (int day = 1; day <= 7; day++) DayBox.Items.Add(WeekMath.DayName(day));
        foreach (var t in new[] { "必修", "限选", "任选" }) TypeBox.Items.Add(t);
        TypeBox.SelectedIndex = 0;

        foreach (var s in _data.Slots)
        {
            StartSlotBox.Items.Add(s.Name);
            EndSlotBox.Items.Add(s.Name);
        }
    }

    private void FillDefaults()
    {
        DayBox.SelectedIndex = 0;
        TypeBox.SelectedIndex = 0;
        ExamBox.Text = "考查";
        // With no slots, both boxes stay unselected, and saving then reports the missing
        // timetable.
        if (_data.Slots.Count > 0) StartSlotBox.SelectedIndex = EndSlotBox.SelectedIndex = 0;
        WeekStartBox.Value = 1;
        WeekEndBox.Value = _data.Config.TotalWeeks;
        CreditBox.Value = 2;
    }

    private void FillFrom(Course course)
    {
        NameBox.Text = course.Name;
        TeacherBox.Text = course.Teacher;
        RoomBox.Text = course.Room;
        // Clamping keeps a bad stored day selectable; for example, Day 9 becomes index 6.
        DayBox.SelectedIndex = Math.Clamp(course.Day - 1, 0, 6);
        SelectComboText(TypeBox, course.Type);
        ExamBox.Text = course.Exam;
        // The resolved indices give the range ends (first and last). A slot string that resolves
        // to nothing falls back to the first slot.
        var indices = SlotMath.ResolveIndices(course.Slot, _data.Slots);
        if (indices.Count > 0)
        {
            StartSlotBox.SelectedIndex = indices[0];
            EndSlotBox.SelectedIndex = indices[^1];
        }
        else if (_data.Slots.Count > 0)
        {
            StartSlotBox.SelectedIndex = EndSlotBox.SelectedIndex = 0;
        }
        WeekStartBox.Value = course.WeekStart;
        WeekEndBox.Value = course.WeekEnd;
        CreditBox.Value = course.Credit;
        ExamTypeBox.Text = course.ExamType;
        ColorField.SelectedColor = course.Color;
    }

    private static void SelectComboText(ComboBox box, string text)
    {
        for (int i = 0; i < box.Items.Count; i++)
        {
            // Uses an exact ordinal match. Items that are not strings become null and never match.
            if (string.Equals(box.Items[i] as string, text, StringComparison.Ordinal)) { box.SelectedIndex = i; return; }
        }
        // Unknown text selects the first item rather than leaving the box empty.
        if (box.Items.Count > 0) box.SelectedIndex = 0;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        var name = NameBox.Text.Trim();
        if (name.Length == 0) { Fail(args, "请填写课程名。"); return; }
        if (_data.Slots.Count == 0) { Fail(args, "还没有作息表，请先到「课程管理 → 时间表」添加节次。"); return; }

        var start = StartSlotBox.SelectedIndex;
        var end = EndSlotBox.SelectedIndex;
        if (start < 0 || end < 0) { Fail(args, "请选择节次。"); return; }
        // For example, a start of 4 and an end of 2 become the range 2..4.
        if (end < start) (start, end) = (end, start);   // 反序选时自动对调

        // The floor of 1 keeps `Math.Clamp` below from getting a minimum larger than its maximum
        // when `TotalWeeks` is 0.
        int totalWeeks = Math.Max(1, _data.Config.TotalWeeks);
        int weekStart = ToInt(WeekStartBox.Value, 1);
        int weekEnd = ToInt(WeekEndBox.Value, totalWeeks);
        weekStart = Math.Clamp(weekStart, 1, totalWeeks);
        // With 18 weeks, a start of 10 and an end of 5 give an end of 10; a start of 25 is first
        // clamped to 18.
        weekEnd = Math.Clamp(weekEnd, weekStart, totalWeeks);

        // The Id is kept when editing; otherwise it is a new 32-digit Guid without dashes. NaN or
        // negative credit becomes 0, and a blank exam falls back to the default.
        Result = new Course
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            Teacher = TeacherBox.Text.Trim(),
            Room = RoomBox.Text.Trim(),
            Day = DayBox.SelectedIndex + 1,
            Slot = SlotMath.BuildSlotString(start, end, _data.Slots),
            WeekStart = weekStart,
            WeekEnd = weekEnd,
            Type = TypeBox.SelectedItem as string ?? "必修",
            Credit = double.IsNaN(CreditBox.Value) ? 0 : Math.Max(0, CreditBox.Value),
            Exam = ExamBox.Text.Trim() is { Length: > 0 } exam ? exam : "考查",
            Unit = _original?.Unit ?? string.Empty,
            Color = ColorField.SelectedColor,
            ExamType = ExamTypeBox.Text.Trim(),
        };
    }

    /// <summary>校验失败：取消关闭并显示提示。</summary>
    private void Fail(ContentDialogButtonClickEventArgs args, string message)
    {
        // Cancelling the click keeps the dialog open so the user can correct the input.
        args.Cancel = true;
        ErrorText.Text = message;
        ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// <summary>
    /// NaN (such as a cleared box) or infinity gives the fallback. Otherwise `Math.Round` rounds
    /// halves to even, so 2.5 becomes 2.
    /// </summary>
    private static int ToInt(double value, int fallback) =>
        double.IsNaN(value) || double.IsInfinity(value) ? fallback : (int)Math.Round(value);
}
