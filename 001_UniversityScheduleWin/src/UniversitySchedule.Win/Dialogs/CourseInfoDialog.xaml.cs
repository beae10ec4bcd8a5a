/*
 * Edits an existing course's descriptive fields in a dialog. The constructor first fills the type
 * choices, then copies the course into the inputs. On OK, the handler checks the inputs and packs
 * them into a CourseInfo. The shared application data is read only to reject a new name that
 * another course already uses. A failed check cancels the close and shows its message in the error
 * text instead.
 */
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Dialogs;

public sealed partial class CourseInfoDialog : ContentDialog
{
    private readonly AppData _data;
    private readonly string _oldName;

    /// <summary>OK 之后读取；点取消为 null。</summary>
    public CourseInfo? Result { get; private set; }

    public CourseInfoDialog(Course course)
    {
        InitializeComponent();
        _data = AppState.Data;
        _oldName = course.Name;
        // The choices must exist before FillFrom runs, because SelectComboText can only match
        // items already in the box.
        BuildChoices();
        FillFrom(course);
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    private void BuildChoices()
    {
        foreach (string kind in new[] { "必修", "限选", "任选" })
        {
            TypeBox.Items.Add(kind);
        }
    }

    private void FillFrom(Course course)
    {
        NameBox.Text = course.Name;
        TeacherBox.Text = course.Teacher;
        UnitBox.Text = course.Unit;
        CreditBox.Value = course.Credit;
        ExamTypeBox.Text = course.ExamType;
        SelectComboText(TypeBox, course.Type);
        ExamBox.Text = course.Exam;
        ColorField.SelectedColor = course.Color;
    }

    /// <summary>
    /// Selects the first item equal to the text by ordinal comparison. An unknown value falls back
    /// to the first item, and an empty box is left unchanged.
    /// </summary>
    private static void SelectComboText(ComboBox box, string text)
    {
        for (int index = 0; index < box.Items.Count; index++)
        {
            if (string.Equals(box.Items[index] as string, text, StringComparison.Ordinal))
            {
                box.SelectedIndex = index;
                return;
            }
        }
        if (box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
        }
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        string name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            Fail(args, "请填写课程名。");
            return;
        }
        // The old name is exempt because the course being edited is itself in the list, so keeping
        // its name would otherwise collide with itself.
        if (!string.Equals(name, _oldName, StringComparison.Ordinal)
            && _data.Courses.Any(course => string.Equals(course.Name, name, StringComparison.Ordinal)))
        {
            Fail(args, "已经有「" + name + "」这门课了，换个名字，或直接编辑那门课。");
            return;
        }
        // An empty credit box yields NaN, which is stored as 0, and negative credits clamp to 0.
        // If no type is selected, or the exam field is blank, each falls back to a fixed default.
        Result = new CourseInfo(
            name,
            TeacherBox.Text.Trim(),
            double.IsNaN(CreditBox.Value) ? 0 : Math.Max(0, CreditBox.Value),
            TypeBox.SelectedItem as string ?? "必修",
            ExamBox.Text.Trim() is { Length: > 0 } exam ? exam : "考查",
            ExamTypeBox.Text.Trim(),
            UnitBox.Text.Trim(),
            ColorField.SelectedColor);
    }

    private void Fail(ContentDialogButtonClickEventArgs args, string message)
    {
        args.Cancel = true;
        ErrorText.Text = message;
        ErrorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }
}
