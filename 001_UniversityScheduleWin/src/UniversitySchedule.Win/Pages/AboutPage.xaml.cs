/*
 * Shows the app's version and hides a developer-mode unlock behind taps on it. The constructor
 * reads the assembly's informational version, or falls back to its numeric version, and drops
 * anything from a '+' onward. OnVersionClick counts taps that follow each other within a second,
 * and on the eighth it turns on DevMode in the shared settings and saves them through AppState.
 * Each tap updates a hint label, which one reused three-second timer hides again.
 */
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UniversitySchedule.Win.Platform;
using Windows.System;

namespace UniversitySchedule.Win.Pages;

public sealed partial class AboutPage : Page, ICrumbProvider
{
    /// <summary>
    /// Taps in the current burst; any gap longer than one second resets it.
    /// </summary>
    private int _devTaps;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _hintTimer;
    private System.DateTime _lastTap = System.DateTime.MinValue;

    public AboutPage()
    {
        InitializeComponent();
        var informational = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is null)
        {
            informational = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "4.0.0";
        }
        var clean = informational;
        // Build metadata after '+' is dropped, e.g. "4.1.0+abc123" becomes "4.1.0"; a '+' at index
        // 0 leaves the text unchanged.
        int plusIndex = clean.IndexOf('+');
        if (plusIndex > 0)
        {
            clean = clean.Substring(0, plusIndex);
        }
        VersionText.Text = "v" + clean;
    }

    public System.Collections.Generic.IReadOnlyList<string> Crumbs() => new[] { "我的", "设置", "关于" };

    private void OnVersionClick(object sender, RoutedEventArgs e)
    {
        if (AppState.Data.Settings.DevMode)
        {
            ShowDevHint("已处于开发者模式，可在「我的 → 设置」里打开");
            return;
        }
        // Reset the sequence only after a real gap; a tap inside the 1s window
        // always counts (even the first one), which is what makes 8 land.
        var now = System.DateTime.Now;
        if (now - _lastTap > System.TimeSpan.FromSeconds(1))
        {
            _devTaps = 0;
        }
        _lastTap = now;
        _devTaps++;
        // After unlocking, later taps never reach here, because DevMode is now true and the check
        // at the top returns first.
        if (_devTaps >= 8)
        {
            AppState.Data.Settings.DevMode = true;
            AppState.Save();
            _devTaps = 0;
            ShowDevHint("开发者模式已开启");
        }
        else
        {
            // Remaining count, e.g. after three taps in a burst the hint reads 8 - 3 = 5.
            ShowDevHint("再点 " + (8 - _devTaps) + " 次开启开发者模式");
        }
    }

    private void ShowDevHint(string text)
    {
        DevTapHint.Text = text;
        DevTapHint.Visibility = Visibility.Visible;
        if (_hintTimer is null)
        {
            // Created once, on first use. Stop then Start restarts the countdown, so a new hint
            // stays visible for a full three seconds instead of being hidden early by the previous
            // tick.
            _hintTimer = DispatcherQueue.CreateTimer();
            _hintTimer.Interval = System.TimeSpan.FromSeconds(3);
            _hintTimer.IsRepeating = false;
            _hintTimer.Tick += (_, _) => DevTapHint.Visibility = Visibility.Collapsed;
        }
        _hintTimer.Stop();
        _hintTimer.Start();
    }

    private async void OnGitHubClick(object sender, RoutedEventArgs e)
    {
        // Launch failures are swallowed and the page stays as it was.
        try { await Launcher.LaunchUriAsync(new System.Uri("https://github.com/gartalia/UniversitySchedule")); }
        catch { /* ignored */ }
    }
}
