/*
 * A developer page that reads and writes the shared AppState.Data to switch developer mode, send
 * test notifications, list reminder diagnostics and the next classes, replay onboarding against a
 * snapshot, and show or export the last raw schedule HTML held by JwStore. RefreshAll redraws
 * everything and is called on navigation, after the switch changes, and after onboarding closes.
 * The _loading flag keeps the switch handler from reacting to RefreshAll's own write to the
 * switch.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;
using UniversitySchedule.Win.Platform;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace UniversitySchedule.Win.Pages;

public sealed partial class DeveloperPage : Page, ICrumbProvider
{
    /// <summary>
    /// True only while RefreshAll sets DevSwitch.IsOn, so that setting it from code does not save
    /// again and start another refresh.
    /// </summary>
    private bool _loading;

    public DeveloperPage()
    {
        InitializeComponent();
    }

    public IReadOnlyList<string> Crumbs() => new[] { "我的", "设置", "开发者模式" };

    /// <summary>
    /// Read through AppState on every access instead of being kept in a field.
    /// </summary>
    private static AppData Data => AppState.Data;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Refreshing on each arrival picks up changes made on other pages.
        RefreshAll();
    }

    private void RefreshAll()
    {
        _loading = true;
        DevSwitch.IsOn = Data.Settings.DevMode;
        _loading = false;
        // The hint follows the stored setting, so it always matches what the switch was just set
        // to.
        DevHint.Text = Data.Settings.DevMode
            ? "关掉后设置页不再显示这个入口；重新开启需在关于页连点版本号 8 次。"
            : "已关闭。当前页仍可操作，返回设置页后入口会消失。";
        RefreshDiagnostics();
        RefreshUpcoming();
        DataPathText.Text = "数据文件：" + DataPaths.DataFile;
    }

    private void OnDevToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Data.Settings.DevMode = DevSwitch.IsOn;
        // The value is saved first, then RefreshAll redraws the hint and the lists from the
        // updated data.
        AppState.Save();
        RefreshAll();
    }

    // ── 提醒 ─────────────────────────────

    private void SetTestHint(string text)
    {
        TestHint.Text = text;
        TestHint.Visibility = Visibility.Visible;
    }

    private void OnTestFocus(object sender, RoutedEventArgs e)
    {
        App.Scheduler?.PreviewFocus();
        SetTestHint("已弹出 30 秒示例挂件。");
    }

    private void OnTestNotification(object sender, RoutedEventArgs e)
    {
        SetTestHint(ToastChannel.ShowTest()
            ? "已发送。横幅没出现的话，检查系统「通知」里本程序是否被关掉。"
            : "发送失败：系统没有接收这条通知。");
    }

    private void OnTestBanner(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        // Asks for three events and keeps the first whose end is not before now, so a class in
        // progress still counts. If there is none, a fixed sample title and time are used so the
        // banner can still be tested.
        var next = ReminderMath.UpcomingClassEvents(Data, now, 3)
            .FirstOrDefault(x => x.EndDateTime >= now);
        var title = next is null ? "《高等数学》上课了" : $"《{next.Course.Name}》上课了";
        var body = next is null ? "08:00-09:40 · 1-2节" : $"{next.TimeRangeText} · {next.CompactSlotLabel}";

        SetTestHint(ToastChannel.Show(title, body, "focus")
            ? "已发送上课横幅。"
            : "发送失败：系统没有接收这条通知。");
    }

    private void OnTestBrief(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        // Only the first plan for today is sent. With no plan, a fixed "no classes" message goes
        // out under the same tag.
        var plan = DailyBriefMath.PlansFor(Data, Data.Reminder, DateOnly.FromDateTime(now), now).FirstOrDefault();

        var sent = plan is null
            ? ToastChannel.Show("课程播报", "今天没有课，无需播报", "brief-test")
            : ToastChannel.Show(plan.Title, plan.SummaryText, "brief-test");

        SetTestHint(sent ? "已发送，检查横幅里的课程名是否正确" : "发送失败：系统没有接收这条通知。");
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        App.Scheduler?.RefreshNow();
        RefreshDiagnostics();
        SetStatusHint($"已在 {DateTime.Now:HH:mm:ss} 检查一次。");
    }

    private void OnClearFired(object sender, RoutedEventArgs e)
    {
        // The marks are cleared before RefreshNow, so that check runs with no record of sent
        // reminders and can send them again.
        App.Scheduler?.ClearFiredMarks();
        App.Scheduler?.RefreshNow();
        RefreshDiagnostics();
        SetStatusHint("已清除提醒记录，符合触发条件的通知会重新发一次。");
    }

    private void SetStatusHint(string text)
    {
        StatusHint.Text = text;
        StatusHint.Visibility = Visibility.Visible;
    }

    private void RefreshDiagnostics()
    {
        var r = Data.Reminder;
        // When Enabled is false the mode reads as off, whatever FocusEnabled holds.
        var mode = !r.Enabled ? "关闭" : r.FocusEnabled ? "焦点通知" : "普通通知";
        // Any style other than the two listed, including null, is shown as the classic two-line
        // style.
        var style = r.WidgetStyle switch
        {
            "pill" => "单行胶囊",
            "card" => "进度卡片",
            _ => "经典（两行）",
        };

        DiagText.Text = string.Join("\n", new[]
        {
            "方式：" + mode,
            "系统通知：" + (ToastChannel.Supported ? "可用" : "不可用（可能被系统关闭或身份注册失败）"),
            "开机自启：" + (AutoStart.IsEnabled() ? "已开启" : "未开启"),
            "挂件样式：" + style,
            "挂件临时关闭：" + (App.Scheduler?.WidgetTempClosed == true ? "是" : "否"),
            "课程播报：" + (r.DailyBrief ? "已启用" : "未启用"),
        });
    }

    private void RefreshUpcoming()
    {
        UpcomingList.Children.Clear();
        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);
        // Eight events are requested, ended ones are dropped, and Take(8) caps the result. If two
        // of the eight have ended, six rows are shown.
        var rows = ReminderMath.UpcomingClassEvents(Data, now, 8)
            .Where(x => x.EndDateTime >= now)
            .Take(8)
            .ToList();

        if (rows.Count == 0)
        {
            // A single row that cannot be clicked stands in for an empty list.
            UpcomingList.Children.Add(new MenuRow
            {
                Title = "近期没有课程",
                Subtitle = "学期起止日期或周次范围可能已过",
                ShowChevron = false,
                ShowDivider = false,
                IsHitTestVisible = false,
            });
            return;
        }

        foreach (var item in rows)
        {
            // The room suffix is added only when the room text is not blank.
            var room = string.IsNullOrWhiteSpace(item.Course.Room) ? "" : " · " + item.Course.Room;
            UpcomingList.Children.Add(new MenuRow
            {
                Title = $"{item.DayLabel(today)} {item.StartText}  {item.Course.Name}",
                Subtitle = item.TimeRangeText + " · " + item.CompactSlotLabel + room,
                ShowChevron = false,
                ShowDivider = !ReferenceEquals(item, rows[^1]),
                IsHitTestVisible = false,
            });
        }
    }

    // ── 首启引导：从数据副本重放，关掉后原样恢复 ──

    private void OnReplayOnboarding(object sender, RoutedEventArgs e)
    {
        string snapshot;
        try
        {
            // The whole data set is saved as JSON before onboarding can change it. If serializing
            // fails, onboarding is not opened at all.
            snapshot = JsonSerializer.Serialize(Data);
        }
        catch
        {
            return;
        }

        // The queue is captured here so the Closed handler can run the restore on this page's
        // dispatcher.
        var queue = DispatcherQueue;
        var window = new OnboardingWindow();
        App.RegisterOnboarding(window);
        window.Closed += (_, _) => queue.TryEnqueue(() =>
        {
            try
            {
                // On success the store is replaced with the snapshot and saved. On a null result
                // or an exception the current data is kept, and the page is redrawn either way.
                var restored = JsonSerializer.Deserialize<AppData>(snapshot);
                if (restored is not null)
                {
                    App.Store.Replace(restored);
                    AppState.Save();
                }
            }
            catch
            {
                // 快照损坏就按当前状态继续，不影响正常使用
            }

            RefreshAll();
        });
        window.Activate();
    }

    private void OnOpenDataFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the data root folder in Explorer. Any failure is caught and ignored.
            Process.Start(new ProcessStartInfo("explorer.exe", DataPaths.Root) { UseShellExecute = true });
        }
        catch
        {
            // 打开失败就当没发生
        }
    }

    private async void OnViewRaw(object sender, RoutedEventArgs e)
    {
        var raw = JwStore.LastRaw();

        // The dialog copies this page's XamlRoot and theme so that it opens over the same window
        // and matches its look.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = "课表页原始 HTML（前 6000 字）",
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(raw) ? "还没有抓取过课表页。" : raw[..Math.Min(6000, raw.Length)],
                    IsTextSelectionEnabled = true,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            CloseButtonText = "关闭",
        };

        await dialog.ShowAsync();
    }

    private async void OnExportRaw(object sender, RoutedEventArgs e)
    {
        var raw = JwStore.LastRaw();
        if (string.IsNullOrWhiteSpace(raw))
        {
            SetStatusHint("还没有抓取过课表页，没有原始页面可导出。");
            return;
        }

        try
        {
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "jw_schedule",
            };
            picker.FileTypeChoices.Add("HTML", new List<string> { ".html" });
            // The picker is tied to App.Root's window handle, which a WinUI desktop app must do
            // before showing it.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Root!));

            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled, so no status message is shown.
            if (file is null) return;

            // The text is written as UTF-8. Any exception from the picker or the write is reported
            // in the status hint.
            await FileIO.WriteTextAsync(file, raw, UnicodeEncoding.Utf8);
            SetStatusHint("已导出到 " + file.Path);
        }
        catch (Exception ex)
        {
            SetStatusHint("导出失败：" + ex.Message);
        }
    }
}
