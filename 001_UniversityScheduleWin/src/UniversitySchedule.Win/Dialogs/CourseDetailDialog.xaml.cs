/*
 * Fills a read-only dialog from a `Course` and its colour swatch, setting every field once in the
 * constructor. A blank teacher or room is shown as a dash. The unit and exam-type rows are
 * collapsed when empty. The colour strip uses the swatch's hex background, parsed into an opaque
 * colour.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
namespace UniversitySchedule.Win.Dialogs;
public sealed partial class CourseDetailDialog : ContentDialog {
    public CourseDetailDialog(Course course, CourseSwatch swatch) {
        InitializeComponent();
        NameText.Text = course.Name;
        // The `0.#` format keeps at most one decimal, so a credit of 2.0 prints as "2" and 1.5 as
        // "1.5".
        MetaText.Text = $"{course.Type} · {course.Credit:0.#} 学分 · {course.Exam}";
        TeacherText.Text = string.IsNullOrWhiteSpace(course.Teacher) ? "—" : course.Teacher;
        RoomText.Text = string.IsNullOrWhiteSpace(course.Room) ? "—" : course.Room;
        TimeText.Text = WeekMath.DayName(course.Day) + " " + course.Slot;
        WeekText.Text = $"第 {course.WeekStart} ~ {course.WeekEnd} 周";
        ColorStrip.Background = new SolidColorBrush(HexColor(swatch.HexBg));
        // Both the label and its value are collapsed so that no empty row remains.
        if (string.IsNullOrWhiteSpace(course.Unit)) { UnitLabel.Visibility = UnitText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
        else UnitText.Text = course.Unit;
        if (string.IsNullOrWhiteSpace(course.ExamType)) { ExamTypeLabel.Visibility = ExamTypeText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
        else ExamTypeText.Text = course.ExamType;
    }
    /// <summary>
    /// Trims whitespace and any leading '#', then reads three hex pairs as red, green and blue with
    /// alpha fixed at 255; "#1A2B3C" gives 0x1A, 0x2B, 0x3C. Characters past the sixth are ignored,
    /// and fewer than six make `Substring` throw.
    /// </summary>
    private static Windows.UI.Color HexColor(string hex) {
        string h = hex.Trim().TrimStart('#');
        return Windows.UI.Color.FromArgb(255, System.Convert.ToByte(h.Substring(0, 2), 16), System.Convert.ToByte(h.Substring(2, 2), 16), System.Convert.ToByte(h.Substring(4, 2), 16));
    }
}
