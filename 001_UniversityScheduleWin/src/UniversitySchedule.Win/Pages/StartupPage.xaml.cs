/*
 * Settings page with two switches: start with the system and close to the tray. The auto-start
 * switch reflects and writes the real system setting through AutoStart and is only stored in
 * AppSettings once the write succeeds. The close-to-tray switch is stored straight into
 * AppSettings. A _loading flag lets code set the switches without the Toggled handlers treating it
 * as a user change.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

/// <summary>开机启动 / 后台保持：开机自启开关 + 关闭到托盘开关。</summary>
public sealed partial class StartupPage : Page, ICrumbProvider
{
    public StartupPage() => InitializeComponent();

    public IReadOnlyList<string> Crumbs() => ["我的", "设置", "开机自启和后台保持"];

    private const string AutoStartWarning = "关闭自启动会导致开机后通知不能即时弹出";

    private AppSettings Settings => AppState.Data.Settings;
    /// <summary>
    /// This flag is true only while code itself sets a switch, so the Toggled handlers ignore those
    /// changes instead of saving or writing the startup entry again.
    /// </summary>
    private bool _loading;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loading = true;
        try
        {
            // The switch takes the state reported by AutoStart.IsEnabled rather than the stored
            // Settings.AutoStart, so it shows what is actually in effect.
            AutoStartSwitch.IsOn = AutoStart.IsEnabled();
            CloseToTraySwitch.IsOn = Settings.CloseToTray;
            UpdateAutoStartHint();
            UpdateCloseToTrayUi();
        }
        finally
        {
            // The flag is reset in finally, so the switches stay responsive even if reading the
            // state throws.
            _loading = false;
        }
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;

        var requested = AutoStartSwitch.IsOn;
        // Settings.AutoStart is updated and saved only when Set reports success, so it never
        // records a state that failed to apply.
        if (AutoStart.Set(requested))
        {
            Settings.AutoStart = requested;
            AppState.Save();
            UpdateAutoStartHint();
        }
        else
        {
            // 写入开机启动项失败：把开关拨回，避免与实际状态不符
            _loading = true;
            // The guard around this revert keeps the handler from running on its own change and
            // calling Set again with the old value.
            AutoStartSwitch.IsOn = !requested;
            _loading = false;
            AutoStartHint.Text = "无法写入开机启动项，可能被系统策略或安全软件拦截";
            AutoStartHint.Visibility = Visibility.Visible;
        }
    }

    private void UpdateAutoStartHint()
    {
        AutoStartHint.Text = AutoStartWarning;
        // The warning is visible only while auto-start is off.
        AutoStartHint.Visibility = AutoStartSwitch.IsOn ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnCloseToTrayToggled(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        Settings.CloseToTray = CloseToTraySwitch.IsOn;
        AppState.Save();
        UpdateCloseToTrayUi();
    }

    /// <summary>
    /// When close-to-tray is on, the caption and tray hint are shown and the off-hint is hidden;
    /// when it is off, the reverse applies.
    /// </summary>
    private void UpdateCloseToTrayUi()
    {
        var on = CloseToTraySwitch.IsOn;
        CloseToTrayCaption.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        CloseToTrayHint.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        TrayHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
}
