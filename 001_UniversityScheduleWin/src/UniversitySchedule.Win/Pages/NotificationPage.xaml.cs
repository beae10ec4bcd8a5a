/*
 * Binds the reminder options in AppState.Data.Reminder to switches, combo boxes and hand-built
 * tappable row lists. OnLoaded copies stored values into the controls while _loading is set, so
 * the change events those assignments raise are ignored instead of written back. After that, each
 * handler updates Reminder, calls AppState.Save and, for most settings, App.Scheduler?.RefreshNow
 * so the scheduler picks up the change. RefreshModeUi is the central redraw: it recomputes which
 * mode-dependent blocks are visible and rebuilds the advance lists and brief boxes from the
 * current data. Custom minute values come from a NumberBox dialog that returns null when
 * cancelled.
 */
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

namespace UniversitySchedule.Win.Pages;

public sealed partial class NotificationPage : Page, ICrumbProvider
{
    public NotificationPage()
    {
        InitializeComponent();
        // The row lists bake their divider, text and circle brushes from the theme at build time,
        // so both are rebuilt when the theme changes; this is skipped while the controls are being
        // filled.
        ActualThemeChanged += (_, _) =>
        {
            if (_loading) return;
            BuildAdvanceList();
            BuildFocusAdvanceList();
        };
    }

    /// <summary>
    /// While true, every change handler returns at once, so values the code assigns to controls are
    /// not treated as user edits and saved.
    /// </summary>
    private bool _loading;
    private bool _embedded;

    public bool Embedded
    {
        get => _embedded;
        set
        {
            _embedded = value;
            // If the named root element is not available yet, only the field is stored and the
            // layout is not applied.
            if (PageRoot is null) return;
            // Embedded use drops the side padding and shows the auto-start block, which is
            // collapsed otherwise.
            PageRoot.Padding = value ? new Thickness(0, 0, 0, 8) : new Thickness(24, 4, 24, 24);
            AutoStartBlock.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Fixed three-level breadcrumb path for this page.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Crumbs() => ["我的", "设置", "通知"];

    public void ScrollToWidgetSection()
    {
        // Runs at most once: it unsubscribes itself before scrolling.
        void OnReady(object sender, RoutedEventArgs e)
        {
            Loaded -= OnReady;
            Scroll();
        }
        void Scroll()
        {
            // Queued on the dispatcher so the bring-into-view request runs after the current
            // layout work; any exception it throws is swallowed.
            DispatcherQueue.TryEnqueue(() =>
            {
                try { WidgetBlock.StartBringIntoView(); } catch { }
            });
        }
        // Before the page is loaded, the scroll is deferred to the Loaded event.
        if (!IsLoaded) { Loaded += OnReady; return; }
        Scroll();
    }

    private ReminderSettings Reminder => AppState.Data.Reminder;
    private const string AutoStartWarning = "关闭自启动会导致开机后通知不能即时弹出";

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Assigning IsOn and SelectedIndex below raises Toggled/SelectionChanged; the flag keeps
        // those handlers from saving the values straight back.
        _loading = true;
        try
        {
            EndReminderSwitch.IsOn = Reminder.EndReminder;
            FocusBannerSwitch.IsOn = Reminder.FocusBanner;
            FocusBreakSwitch.IsOn = Reminder.FocusBreakCountdown;
            SecondsSwitch.IsOn = Reminder.WidgetShowSeconds;
            BriefSwitch.IsOn = Reminder.DailyBrief;
            AutoStartSwitch.IsOn = AutoStart.IsEnabled();
            UpdateAutoStartHint();
            SyncStyleBox();
            SyncSideBox();
            UpdateSideVisibility();
            RefreshModeUi();
        }
        finally
        {
            _loading = false;
        }

        var scheduler = App.Scheduler;
        if (scheduler is not null)
        {
            // Removing before adding keeps exactly one subscription if Loaded fires more than once
            // for the same page.
            scheduler.TempCloseChanged -= OnTempCloseChanged;
            scheduler.TempCloseChanged += OnTempCloseChanged;
        }
        UpdateRestoreRow();
    }

    /// <summary>
    /// Marshals the row update onto the page's dispatcher queue, so it runs on the UI thread
    /// whichever thread raises the event.
    /// </summary>
    private void OnTempCloseChanged() =>
        DispatcherQueue.TryEnqueue(UpdateRestoreRow);

    /// <summary>
    /// Any value other than "pill" or "card", null included, is treated as "classic", which is
    /// combo index 0.
    /// </summary>
    private static string NormalizeStyle(string style) =>
        style is "pill" or "card" ? style : "classic";

    private void SyncStyleBox() =>
        StyleBox.SelectedIndex = NormalizeStyle(Reminder.WidgetStyle) switch
        {
            "pill" => 1,
            "card" => 2,
            _ => 0
        };

    private void OnStyleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var style = StyleBox.SelectedIndex switch
        {
            1 => "pill",
            2 => "card",
            _ => "classic"
        };
        // Ordinal comparison skips the save and refresh when the selection only reports the value
        // already stored.
        if (string.Equals(Reminder.WidgetStyle, style, System.StringComparison.Ordinal)) return;
        Reminder.WidgetStyle = style;
        AppState.Save();
        App.Scheduler?.RefreshNow();
    }

    /// <summary>
    /// Anything other than exactly "right", null included, counts as left.
    /// </summary>
    private static string NormalizeSide(string side) => side == "right" ? "right" : "left";

    private void UpdateSideVisibility()
    {
        // The side row and its divider are shown only when
        // TaskbarFocusWidget.PlacementConfigurable returns true.
        var visible = TaskbarFocusWidget.PlacementConfigurable()
            ? Visibility.Visible
            : Visibility.Collapsed;
        SideDivider.Visibility = visible;
        SideRow.Visibility = visible;
    }

    private void SyncSideBox() =>
        SideBox.SelectedIndex = NormalizeSide(Reminder.WidgetSide) == "right" ? 1 : 0;

    private void OnSecondsToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Reminder.WidgetShowSeconds = SecondsSwitch.IsOn;
        AppState.Save();
        App.Scheduler?.RefreshNow();
    }

    private void OnSideChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var side = SideBox.SelectedIndex == 1 ? "right" : "left";
        if (string.Equals(Reminder.WidgetSide, side, System.StringComparison.Ordinal)) return;
        Reminder.WidgetSide = side;
        AppState.Save();
        App.Scheduler?.RefreshNow();
    }

    private void UpdateRestoreRow()
    {
        if (RestorePanel is null) return;
        // With no scheduler, the widget counts as not closed.
        var closed = App.Scheduler?.WidgetTempClosed ?? false;
        // The restore button appears only in focus mode while the scheduler reports the widget as
        // temporarily closed.
        RestorePanel.Visibility = closed && Reminder.Mode == "focus"
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnRestoreWidget(object sender, RoutedEventArgs e)
    {
        App.Scheduler?.RestoreWidget();
        UpdateRestoreRow();
    }

    /// <summary>
    /// Unknown or null modes read as "off".
    /// </summary>
    private static string NormalizeMode(string mode) => mode is "normal" or "focus" ? mode : "off";

    private void RefreshModeUi()
    {
        // The previous flag value is restored rather than cleared, because OnLoaded calls this
        // while already loading and must stay guarded until its own finally block.
        var was = _loading;
        _loading = true;
        try
        {
            var mode = NormalizeMode(Reminder.Mode);
            var on = mode != "off";
            EnableSwitch.IsOn = on;
            ModePanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Index 0 also covers "off", where the mode panel is hidden anyway.
            ModeBox.SelectedIndex = mode == "focus" ? 1 : 0;
            NormalBlock.Visibility = mode == "normal" ? Visibility.Visible : Visibility.Collapsed;
            FocusBlock.Visibility = mode == "focus" ? Visibility.Visible : Visibility.Collapsed;
            BriefBlock.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The brief options depend only on DailyBrief, but they sit inside BriefBlock, which
            // is hidden when reminders are off.
            BriefOptions.Visibility = Reminder.DailyBrief
                ? Visibility.Visible
                : Visibility.Collapsed;
            BuildAdvanceList();
            BuildFocusAdvanceList();
            BuildBriefBoxes();
            UpdateBriefHint();
            SyncStyleBox();
            SyncSideBox();
            UpdateRestoreRow();
        }
        finally
        {
            _loading = was;
        }
    }

    private void OnEnableToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Re-enabling returns to the last used mode. Example: focus is switched off, which stores
        // LastMode "focus", so switching back on gives "focus"; any other LastMode gives "normal".
        if (EnableSwitch.IsOn)
        {
            Reminder.Mode = Reminder.LastMode == "focus" ? "focus" : "normal";
            Reminder.LastMode = Reminder.Mode;
        }
        else
        {
            // Only a real mode is remembered, so an unknown stored Mode does not overwrite
            // LastMode.
            if (Reminder.Mode is "normal" or "focus") Reminder.LastMode = Reminder.Mode;
            Reminder.Mode = "off";
        }
        AppState.Save();
        RefreshModeUi();
        App.Scheduler?.RefreshNow();
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var desired = AutoStartSwitch.IsOn;
        // The setting is persisted to Settings.AutoStart only when AutoStart.Set reports success.
        if (AutoStart.Set(desired))
        {
            AppState.Data.Settings.AutoStart = desired;
            AppState.Save();
            UpdateAutoStartHint();
            return;
        }

        // 写不进去：把开关拨回去，留一行说明别让人以为已经开了。
        _loading = true;
        // Reverting under _loading keeps this assignment from re-entering the handler and retrying
        // the write.
        AutoStartSwitch.IsOn = !desired;
        _loading = false;
        // This error text stays until UpdateAutoStartHint next resets the hint to the standard
        // warning.
        AutoStartHint.Text = "无法写入开机启动项，可能被系统策略或安全软件拦截";
        AutoStartHint.Visibility = Visibility.Visible;
    }

    private void UpdateAutoStartHint()
    {
        AutoStartHint.Text = AutoStartWarning;
        // The warning about late notifications is shown only while auto-start is off.
        AutoStartHint.Visibility = AutoStartSwitch.IsOn ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void OnModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        SetMode(ModeBox.SelectedIndex == 1 ? "focus" : "normal");
    }

    private void SetMode(string mode)
    {
        // LastMode is kept in step so that toggling reminders off and on returns to this mode.
        Reminder.Mode = mode;
        Reminder.LastMode = mode;
        AppState.Save();
        RefreshModeUi();
        App.Scheduler?.RefreshNow();
    }

    private void OnEndReminderToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Only saved; the scheduler is not refreshed for this setting.
        Reminder.EndReminder = EndReminderSwitch.IsOn;
        AppState.Save();
    }

    private void OnFocusBannerToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Reminder.FocusBanner = FocusBannerSwitch.IsOn;
        AppState.Save();
        App.Scheduler?.RefreshNow();
    }

    private void OnFocusBreakToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Reminder.FocusBreakCountdown = FocusBreakSwitch.IsOn;
        AppState.Save();
        App.Scheduler?.RefreshNow();
    }

    /// <summary>
    /// AdvancePresets always appear as rows in both advance lists; BriefPresets are the fixed
    /// entries of both brief combo boxes.
    /// </summary>
    private static readonly int[] AdvancePresets = [0, 5, 10, 15, 20, 30];
    private static readonly int[] BriefPresets = [30, 60];

    /// <summary>
    /// Zero reads as "at start"; other values use ReminderMath.MinutesText plus a "before" suffix.
    /// </summary>
    private static string AdvanceLabel(int minutes) =>
        minutes == 0 ? "开始时" : ReminderMath.MinutesText(minutes) + "前";

    private void BuildAdvanceList()
    {
        AdvanceList.Children.Clear();
        // Stored values are normalised: negatives dropped, values above ReminderMath.AdvanceMax
        // capped to it, then deduplicated and sorted.
        var selected = Reminder.AdvanceMinutes.Where(x => x >= 0)
            .Select(x => System.Math.Min(x, ReminderMath.AdvanceMax)).Distinct().OrderBy(x => x).ToList();
        // Rows are the presets plus any selected value that is not a preset. Example: selected [7,
        // 10] gives rows 0, 5, 7, 10, 15, 20, 30, with 7 and 10 checked.
        var rows = AdvancePresets.Concat(selected.Where(x => !AdvancePresets.Contains(x)))
            .Distinct().OrderBy(x => x).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            var minutes = rows[i];
            // Dividers go only between rows, never before the first.
            if (i > 0) AdvanceList.Children.Add(NewDivider());
            AdvanceList.Children.Add(BuildCheckRow(AdvanceLabel(minutes),
                selected.Contains(minutes), () => ToggleAdvance(minutes)));
        }
    }

    // 仿 iOS 多选：点一行切换勾选。至少留一个（不留就退化成完全关闭）
    private void ToggleAdvance(int minutes)
    {
        // Uses the same normalisation as BuildAdvanceList, so the toggled value matches what the
        // row showed.
        var cur = Reminder.AdvanceMinutes.Where(x => x >= 0)
            .Select(x => System.Math.Min(x, ReminderMath.AdvanceMax)).Distinct().ToList();
        // Tapping the only checked row does nothing, so at least one advance time always stays
        // selected and nothing is saved.
        if (cur.Contains(minutes)) { if (cur.Count <= 1) return; cur.Remove(minutes); }
        else cur.Add(minutes);
        Reminder.AdvanceMinutes = cur.OrderBy(x => x).ToList();
        AppState.Save();
        BuildAdvanceList();
        App.Scheduler?.RefreshNow();
    }

    private async void OnAddAdvance(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog yields null and leaves the list unchanged; a value already present is
        // not added twice.
        if (await AskMinutesAsync("自定义时间", ReminderMath.AdvanceMax) is not { } v) return;
        var cur = Reminder.AdvanceMinutes.Where(x => x >= 0)
            .Select(x => System.Math.Min(x, ReminderMath.AdvanceMax)).ToList();
        if (!cur.Contains(v)) cur.Add(v);
        Reminder.AdvanceMinutes = cur.Distinct().OrderBy(x => x).ToList();
        AppState.Save();
        BuildAdvanceList();
        App.Scheduler?.RefreshNow();
    }

    private void BuildFocusAdvanceList()
    {
        FocusAdvanceList.Children.Clear();
        // Focus mode keeps a single advance value, clamped to [0, ReminderMath.FocusAdvanceCap].
        var val = System.Math.Clamp(Reminder.FocusAdvanceMinutes, 0, ReminderMath.FocusAdvanceCap);
        // A non-preset value gets its own row. Example: 12 gives rows 0, 5, 10, 12, 15, 20, 30,
        // with 12 marked.
        var rows = AdvancePresets.Contains(val) ? AdvancePresets.ToList()
            : AdvancePresets.Append(val).OrderBy(x => x).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            var minutes = rows[i];
            if (i > 0) FocusAdvanceList.Children.Add(NewDivider());
            FocusAdvanceList.Children.Add(BuildRadioRow(AdvanceLabel(minutes),
                val == minutes, () => SetFocusAdvance(minutes)));
        }
    }

    private void SetFocusAdvance(int minutes)
    {
        // Clamped again here because preset rows and dialog values both pass through this method.
        Reminder.FocusAdvanceMinutes = System.Math.Clamp(minutes, 0, ReminderMath.FocusAdvanceCap);
        AppState.Save();
        BuildFocusAdvanceList();
        App.Scheduler?.RefreshNow();
    }

    private async void OnAddFocusAdvance(object sender, RoutedEventArgs e)
    {
        if (await AskMinutesAsync("自定义时长", ReminderMath.FocusAdvanceCap) is { } v) SetFocusAdvance(v);
    }

    // 日程播报
    private void OnBriefToggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        Reminder.DailyBrief = BriefSwitch.IsOn;
        AppState.Save();
        // RefreshModeUi shows or hides the brief options to match the new switch state.
        RefreshModeUi();
        App.Scheduler?.RefreshNow();
    }

    private void BuildBriefBoxes()
    {
        BuildMinutesBox(BriefAdvanceBox, Reminder.BriefAdvanceMinutes, DailyBriefMath.AdvanceMin, DailyBriefMath.AdvanceMax);
        BuildMinutesBox(BriefGapBox, Reminder.BriefGapMinutes, DailyBriefMath.GapMin, DailyBriefMath.GapMax);
    }

    /// <summary>
    /// Fills a brief combo box with the presets, the clamped current value when it is not a preset,
    /// and a final "custom" entry whose Tag is a string, not an int.
    /// </summary>
    private static void BuildMinutesBox(ComboBox box, int current, int min, int max)
    {
        var clamped = System.Math.Clamp(current, min, max);
        // Example: current 45 gives items 30, 45, 60, custom and selects index 1; current 30 gives
        // 30, 60, custom and selects index 0.
        var rows = BriefPresets.Contains(clamped)
            ? BriefPresets.ToList()
            : BriefPresets.Append(clamped).Distinct().OrderBy(x => x).ToList();
        // Clearing and re-selecting raise SelectionChanged; both callers set _loading first so the
        // handlers ignore it.
        box.Items.Clear();
        foreach (var preset in rows)
        {
            box.Items.Add(new ComboBoxItem
            {
                Content = ReminderMath.MinutesText(preset),
                Tag = preset
            });
        }
        box.Items.Add(new ComboBoxItem { Content = "自定义…", Tag = "custom" });
        // Because the custom entry is appended after all rows, the index in rows is also the
        // item's index in the box.
        box.SelectedIndex = rows.IndexOf(clamped);
    }

    private async void OnBriefAdvanceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // An int Tag marks a preset or stored value; otherwise the "custom" entry was picked and a
        // dialog is shown.
        if (BriefAdvanceBox.SelectedItem is ComboBoxItem { Tag: int preset })
        {
            Reminder.BriefAdvanceMinutes = System.Math.Clamp(preset, DailyBriefMath.AdvanceMin, DailyBriefMath.AdvanceMax);
            CommitBrief();
            // Picking a preset removes a previously added non-preset entry. Example: with 30, 45,
            // 60, choosing 60 removes 45.
            DropStaleCustomItem(BriefAdvanceBox);
            return;
        }
        // 用户选了“自定义…”：AskMinutesAsync 返回 null=取消，数值=输入
        var value = await AskMinutesAsync("播报提前量", DailyBriefMath.AdvanceMax, Reminder.BriefAdvanceMinutes);
        // The boxes are rebuilt even on cancel so the selection moves off the "custom" entry back
        // to the stored value; _loading stops that rebuild from re-entering this handler.
        _loading = true;
        if (value is { } v) Reminder.BriefAdvanceMinutes = System.Math.Clamp(v, DailyBriefMath.AdvanceMin, DailyBriefMath.AdvanceMax);
        BuildBriefBoxes();
        _loading = false;
        // Only an entered value is saved and applied.
        if (value is not null) CommitBrief();
    }

    private async void OnBriefGapChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (BriefGapBox.SelectedItem is ComboBoxItem { Tag: int preset })
        {
            Reminder.BriefGapMinutes = System.Math.Clamp(preset, DailyBriefMath.GapMin, DailyBriefMath.GapMax);
            CommitBrief();
            DropStaleCustomItem(BriefGapBox);
            return;
        }
        // Same flow as OnBriefAdvanceChanged, using the gap bounds.
        var value = await AskMinutesAsync("间隔容忍", DailyBriefMath.GapMax, Reminder.BriefGapMinutes);
        _loading = true;
        if (value is { } v) Reminder.BriefGapMinutes = System.Math.Clamp(v, DailyBriefMath.GapMin, DailyBriefMath.GapMax);
        BuildBriefBoxes();
        _loading = false;
        if (value is not null) CommitBrief();
    }

    /// <summary>
    /// Persists the brief settings, refreshes the preview line and lets the scheduler recompute.
    /// </summary>
    private void CommitBrief()
    {
        AppState.Save();
        UpdateBriefHint();
        App.Scheduler?.RefreshNow();
    }

    // iOS 一次性自定义项：选了别的值就从下拉里移掉。
    // 不能在选中回调里立刻移——集合改动会重新报 SelectionChanged，陷入空转。
    // 排到派发队列尾，等这一轮布局/选中全部落定再删。
    private void DropStaleCustomItem(ComboBox box)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited; the "custom"
            // entry has a string Tag and is never removed.
            for (var i = box.Items.Count - 1; i >= 0; i--)
            {
                if (box.Items[i] is ComboBoxItem { Tag: int v } && !BriefPresets.Contains(v))
                    box.Items.RemoveAt(i);
            }
        });
    }

    private void UpdateBriefHint()
    {
        try
        {
            // Plans are computed for today's date and the current time; any exception clears the
            // hint instead of failing.
            var now = System.DateTime.Now;
            var plans = DailyBriefMath.PlansFor(AppState.Data, Reminder,
                System.DateOnly.FromDateTime(now), now);
            if (plans.Count == 0) { BriefHint.Text = "今天没有要播报的课"; return; }
            // Each plan shows morning or afternoon by its first event's start hour, its trigger
            // time and its event count. Example: trigger 07:40 with two events, the first starting
            // at 08:00, gives "上午 07:40 · 2 节".
            var parts = plans.Select(p =>
                $"{(p.Events[0].StartTime.Hour < 12 ? "上午" : "下午")} {p.TriggerAt:HH:mm} · {p.Events.Count} 节");
            BriefHint.Text = "今天：" + string.Join(" ｜ ", parts);
        }
        catch { BriefHint.Text = ""; }
    }

    // 仿 iOS PromptAlert：预设 NumberBox，0=开始时，返回 null = 取消
    private async System.Threading.Tasks.Task<int?> AskMinutesAsync(string title, int max,
        int initial = -1)
    {
        // The start value is initial when it is 0 or more, else the focus advance if positive,
        // else 10; it is clamped into [0, max] for display.
        var v = initial >= 0 ? initial : Reminder.FocusAdvanceMinutes > 0 ? Reminder.FocusAdvanceMinutes : 10;
        var box = new NumberBox { Minimum = 0, Maximum = max, Value = System.Math.Clamp(v, 0, max),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Header = "分钟" };
        // The page's XamlRoot and theme are passed so the dialog opens in this window and matches
        // its appearance.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = title,
            Content = box,
            PrimaryButtonText = "确定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // Any result other than the primary button, the cancel button included, returns null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        // The NumberBox value is a double, so it is rounded and clamped back into [0, max].
        return System.Math.Clamp((int)System.Math.Round(box.Value), 0, max);
    }

    // ── iOS 同款卡片列表 ──
    private Border NewDivider() => new()
    {
        Height = 1,
        Margin = new Thickness(18, 0, 18, 0),
        Background = new SolidColorBrush(Dark
            ? Windows.UI.Color.FromArgb(255, 42, 47, 52) : Windows.UI.Color.FromArgb(255, 227, 232, 237)),
    };

    /// <summary>
    /// A checked row shows a filled accent circle with a check glyph; an unchecked row shows a
    /// plain grey circle. Tapping anywhere on the row runs onClick.
    /// </summary>
    private Grid BuildCheckRow(string label, bool selected, System.Action onClick)
    {
        var row = NewRow(label, out var circleColumn);
        var circle = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = selected ? AccentBrush : OffCircleBrush,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        if (selected)
        {
            circle.Child = new FontIcon
            {
                Glyph = "\uE73E", FontSize = 12,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }
        Grid.SetColumn(circle, circleColumn);
        row.Children.Add(circle);
        row.Tapped += (_, _) => onClick();
        return row;
    }

    /// <summary>
    /// Radio variant: an outlined ring, accent-coloured with an inner dot when selected.
    /// </summary>
    private Grid BuildRadioRow(string label, bool selected, System.Action onClick)
    {
        var row = NewRow(label, out var circleColumn);
        var ring = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(2),
            BorderBrush = selected ? AccentBrush : OffCircleBrush,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        if (selected)
        {
            ring.Child = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 12, Height = 12, Fill = AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }
        Grid.SetColumn(ring, circleColumn);
        row.Children.Add(ring);
        row.Tapped += (_, _) => onClick();
        return row;
    }

    private Grid NewRow(string label, out int circleColumn)
    {
        // The transparent background makes the empty parts of the row hit-testable, so taps
        // anywhere on it reach the Tapped handler.
        var row = new Grid
        {
            Padding = new Thickness(18, 0, 18, 0),
            MinHeight = 52,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            ColumnSpacing = 12
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = PrimaryBrush
        });
        // The label fills the star column 0; the indicator goes in the auto-width column 1, which
        // is reported to callers.
        circleColumn = 1;
        return row;
    }

    private bool Dark => ActualTheme == ElementTheme.Dark;

    /// <summary>
    /// Each brush property builds a new brush from the current theme on every access, which is why
    /// rows must be rebuilt after a theme change.
    /// </summary>
    private Brush PrimaryBrush => new SolidColorBrush(Dark
        ? Windows.UI.Color.FromArgb(255, 230, 232, 234) : Windows.UI.Color.FromArgb(255, 51, 51, 51));

    private Brush AccentBrush => new SolidColorBrush(AppTheme.Accent);

    private Brush OffCircleBrush => new SolidColorBrush(Dark
        ? Windows.UI.Color.FromArgb(255, 74, 80, 86) : Windows.UI.Color.FromArgb(255, 217, 221, 225));
}
