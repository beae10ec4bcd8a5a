/*
 * A menu page whose click handlers each tell the app's root window to navigate to one of six
 * schedule-management pages. It also reports a fixed two-label path through Crumbs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;

namespace UniversitySchedule.Win.Pages;

public sealed partial class CourseManagePage : Page, ICrumbProvider
{
    public CourseManagePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A new array is built on each call. Its first label is the same one that starts
    /// DeveloperPage's three-label path.
    /// </summary>
    public IReadOnlyList<string> Crumbs() => new[] { "我的", "课程管理" };

    /// <summary>
    /// The ?. makes this handler, and each one below it, do nothing if App.Root is null.
    /// </summary>
    private void OnSemester(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(SemesterPage));

    private void OnSlots(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(SlotsPage));

    private void OnCourses(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(CourseListPage));

    private void OnSwap(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(SwapPage));

    private void OnHoliday(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(HolidayPage));

    private void OnJwImport(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(JwImportPage));
}
