/*
 * Gathers the settings entry points. Four buttons navigate the root window to sub-pages, and the
 * rest act on the shared AppState.Data. Markdown export and import go through MarkdownCodec with
 * Windows file pickers, config backup and restore go through UsBackupService, and delete-all
 * clears courses and exams after a confirmation dialog. Outcomes and failures of the data actions
 * are shown in a single hint line through SetHint, and import and delete-all call AppState.Save
 * after changing Data.
 */
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;
using UniversitySchedule.Win.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace UniversitySchedule.Win.Pages;

/// <summary>设置归并页：通知、开机自启、关于、开发者、备份 / 数据管理。</summary>
public sealed partial class SettingsHubPage : Page, ICrumbProvider
{
    public IReadOnlyList<string> Crumbs() => ["我的", "设置"];

    public SettingsHubPage()
    {
        InitializeComponent();
    }

    AppData Data => AppState.Data;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The developer block is shown only while DevMode is on, and this is re-evaluated each
        // time the page is navigated to.
        DevBlock.Visibility = AppState.Data.Settings.DevMode ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetHint(string text)
    {
        DataHint.Text = text;
        // Null or empty text collapses the hint line instead of showing it empty.
        DataHint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnNotification(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(NotificationPage));

    void OnStartup(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(StartupPage));

    void OnAbout(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(AboutPage));

    void OnDeveloper(object sender, RoutedEventArgs e) => App.Root?.NavigateTo(typeof(DeveloperPage));

    /// <summary>
    /// Failures from the picker, the write or the export are caught and shown as a hint, so they do
    /// not escape this async void handler.
    /// </summary>
    async void OnExport(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "大学课程表",
            };
            picker.FileTypeChoices.Add("Markdown", [".md"]);
            // In a desktop WinUI app a picker must be tied to a window handle before it is shown;
            // the root window supplies it.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Root!));
            var file = await picker.PickSaveFileAsync();
            // Cancelling the picker yields null, and the handler returns without any hint.
            if (file is null) return;
            await Windows.Storage.FileIO.WriteTextAsync(file, MarkdownCodec.Export(Data), Windows.Storage.Streams.UnicodeEncoding.Utf8);
            SetHint($"已导出到 {file.Path}");
        }
        catch (Exception ex) { SetHint("导出失败：" + ex.Message); }
    }

    async void OnImport(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            };
            picker.FileTypeFilter.Add(".md");
            picker.FileTypeFilter.Add(".txt");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Root!));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;
            var text = await Windows.Storage.FileIO.ReadTextAsync(file);
            var result = MarkdownCodec.Import(text);
            // Config, slots and courses are replaced wholesale by the imported data, but exams are
            // replaced only when the file had an exams section, so a file without one keeps the
            // existing exams.
            Data.Config = result.Data.Config;
            Data.Slots = result.Data.Slots;
            Data.Courses = result.Data.Courses;
            if (result.HasExamsSection) Data.Exams = result.Data.Exams;
            AppState.Save();
            SetHint($"已导入 {result.CourseCount} 条课程、{Data.Slots.Count} 个节次。");
            // The data is already saved at this point. Skipped lines are then reported, with only
            // the first 12 errors listed in the dialog.
            if (result.Errors.Count > 0)
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    RequestedTheme = ActualTheme,
                    Title = "导入完成，但有部分行被跳过",
                    Content = string.Join("\n", result.Errors.Take(12)),
                    CloseButtonText = "知道了",
                };
                await dialog.ShowAsync();
            }
        }
        catch (Exception ex) { SetHint("导入失败：" + ex.Message); }
    }

    async void OnExportConfig(object sender, RoutedEventArgs e)
    {
        try
        {
            // The service runs its own picker and dialogs and returns a hint; the first element of
            // its result is ignored here.
            var (_, hint) = await UsBackupService.ExportAsync(App.PickerOwner, XamlRoot, ActualTheme);
            SetHint(hint);
        }
        catch (Exception ex) { SetHint("导出失败：" + ex.Message); }
    }

    async void OnImportConfig(object sender, RoutedEventArgs e)
    {
        try
        {
            var (_, hint) = await UsBackupService.ImportAsync(App.PickerOwner, XamlRoot, ActualTheme);
            SetHint(hint);
        }
        catch (Exception ex) { SetHint("导入失败：" + ex.Message); }
    }
    async void OnDeleteAll(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "删除所有数据",
            Content = "会清空所有课程与考试记录（学期设置和时间表保留）。此操作不可撤销。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
        };
        // Close is the default button, so any result other than an explicit Delete press leaves
        // the data untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Only courses and exams are cleared, while Config and Slots stay, as the dialog text
        // states.
        Data.Courses.Clear();
        Data.Exams.Clear();
        AppState.Save();
        SetHint("已清空课程与考试。");
    }
}
