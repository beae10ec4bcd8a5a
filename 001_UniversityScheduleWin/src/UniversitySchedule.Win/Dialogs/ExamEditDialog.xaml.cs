/*
 * Creates or edits one exam entry, and the delete button appears only when editing because an
 * empty secondary text hides it. On OK the course name is required. The result keeps the original
 * Id, or gets a new GUID written as 32 hex digits without hyphens.
 */
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;

namespace UniversitySchedule.Win.Dialogs;

public sealed partial class ExamEditDialog : ContentDialog
{
    // 编辑时保留原有的 Id。
    private readonly ExamItem? _original;

    /// <summary>关闭后读取结果；点取消或删除都为 null。</summary>
    public ExamItem? Result { get; private set; }

    public ExamEditDialog(ExamItem? exam)
    {
        InitializeComponent();
        _original = exam;
        Title = exam is null ? "添加考试" : "编辑考试";
        SecondaryButtonText = exam is null ? "" : "删除";
        if (exam is not null)
        {
            CourseBox.Text = exam.Course;
            RoomBox.Text = exam.Room;
            TimeBox.Text = exam.Time;
        }
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        string course = CourseBox.Text.Trim();
        if (course.Length == 0)
        {
            // Cancelling keeps the dialog open so the name can be corrected, and Result stays
            // unset.
            args.Cancel = true;
            ErrorText.Text = "请填写课程名。";
            ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            return;
        }
        Result = new ExamItem
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Course = course,
            Room = RoomBox.Text.Trim(),
            Time = TimeBox.Text.Trim(),
        };
    }
}
