/*
 * Runs reminders off a timer on the UI dispatcher queue: each tick reads the reminder settings,
 * fires the daily brief, then drives either focus mode (taskbar widget, tray tooltip, phase
 * toasts) or plain advance/end toasts. Every toast is deduplicated through one shared set of fired
 * keys, which is emptied when the local date changes. The user's close of the widget lasts until
 * the focused event changes. A preview sets a time guard that stops ticks from showing or hiding
 * the widget. EnsureWidget must run before the widget is touched, and the widget's callbacks are
 * queued back onto the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniversitySchedule.Core;
using Microsoft.UI.Dispatching;
using static UniversitySchedule.Core.ReminderMath;

namespace UniversitySchedule.Win.Platform;

/// <summary>
/// 提醒调度：上课 / 下课提前提醒、每日早报，以及「专注」模式。
/// </summary>
public sealed class ReminderScheduler : IDisposable
{
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Keys of toasts already shown, compared ordinally; a key that is already present blocks a
    /// repeat toast.
    /// </summary>
    private readonly HashSet<string> _fired = new(StringComparer.Ordinal);
    private TrayIcon? _tray;
    private TaskbarFocusWidget? _widget;
    /// <summary>
    /// Starts at MinValue so the first tick always resets the set and stores today's date.
    /// </summary>
    private DateOnly _firedDate = DateOnly.MinValue;
    /// <summary>
    /// Until this moment, HideWidget does nothing and RunFocus skips Update/Show, so a preview
    /// stays on screen.
    /// </summary>
    private DateTime _previewGuardUntil = DateTime.MinValue;
    private readonly DispatcherQueue _queue;
    /// <summary>
    /// Keeps a second close-hint dialog from opening while one is still awaited.
    /// </summary>
    private bool _hintShowing;

    // 任务栏条：用户在本次事项内关过，直到事项切换才回来
    private string? _tempClosedKey;
    public bool WidgetTempClosed => _tempClosedKey is not null;
    /// <summary>任务条临时关闭状态变化（驱动托盘菜单「显示」项出现/消失）。</summary>
    public event Action? TempCloseChanged;

    /// <summary>由托盘菜单「显示」调用：撤销临时关闭并立刻再读一遍。</summary>
    public void RestoreWidget()
    {
        // The event is raised only on a real change. It fires after RefreshNow, so the widget may
        // already be visible when listeners run.
        bool was = _tempClosedKey is not null;
        _tempClosedKey = null;
        _widget?.ResetUserClosed();   // 清掉任务条的用户关闭标记
        RefreshNow();                  // 立刻根据当前状态显示，不等下一拍
        if (was) TempCloseChanged?.Invoke();
    }

    /// <summary>
    /// The key is the date plus the course id. A null event gives "", which still counts as closed;
    /// any real focused event later differs from it and ends the close.
    /// </summary>
    private static string EventKey(ClassEvent? e) => e is null ? "" : $"{e.Date:yyyyMMdd}|{e.Course.Id}";
    /// <summary>
    /// Same reset as RestoreWidget but without a refresh, because it is called from inside Tick.
    /// </summary>
    private void ClearTempClose()
    {
        bool was = _tempClosedKey is not null;
        _tempClosedKey = null;
        _widget?.ResetUserClosed();   // 清掉任务条的用户关闭标记
        if (was) TempCloseChanged?.Invoke();
    }

    public Action? ExitRequested { get; set; }

    /// <summary>「打开课表」请求的回调。不设则回退到 App.ShowMainWindow()。</summary>
    public Action? RestoreRequested { get; set; }

    /// <summary>
    /// The timer starts at 5 s; Tick adjusts the interval afterwards to match the settings.
    /// </summary>
    public ReminderScheduler(DispatcherQueue queue)
    {
        _queue = queue;
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(5);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void AttachTray(TrayIcon tray) => _tray = tray;

    /// <summary>当前是否为「专注」模式（与设置页绑定）。</summary>
    public bool FocusMode => AppState.Data.Reminder.FocusEnabled;

    /// <summary>最近一次专注状态。</summary>
    public FocusState? LastFocus { get; private set; }

    /// <summary>
    /// Runs a full tick at once, outside the timer's schedule.
    /// </summary>
    public void RefreshNow() => Tick();

    /// <summary>清空本次会话内的「已触发」记录。</summary>
    public void ClearFiredMarks()
    {
        // Clears the persisted brief mark as well, so a brief whose trigger is still within the
        // catch-up window can fire again.
        _fired.Clear();
        var r = AppState.Data.Reminder;
        if (!string.IsNullOrEmpty(r.LastBriefMark))
        {
            r.LastBriefMark = "";
            AppState.Save();
        }
    }

    private void Tick()
    {
        try
        {
            var reminder = AppState.Data.Reminder;
            var now = DateTime.Now;
            // 仅当「开秒 && 开专注」时每秒刷新；「无秒」或「关专注」统一 5 秒一次
            var interval = reminder.WidgetShowSeconds && reminder.FocusEnabled
                ? TimeSpan.FromSeconds(1)
                : TimeSpan.FromSeconds(5);
            // The interval is written only when it changes. Seconds display and focus both on
            // gives 1 s; either one off gives 5 s.
            if (_timer.Interval != interval) _timer.Interval = interval;

            var today = DateOnly.FromDateTime(now);
            // A new day drops the previous day's keys, so the set does not keep growing.
            if (_firedDate != today) { _fired.Clear(); _firedDate = today; }
            // When disabled, the brief, focus and normal paths are all skipped; the temp-close
            // state is left as it is.
            if (!reminder.Enabled)
            {
                HideWidget();
                _tray?.SetTooltip("大学课程表");
                return;
            }

            // One event list feeds the brief, focus and normal paths on this tick.
            var events = ReminderMath.UpcomingClassEvents(AppState.Data, now, 3);

            // 每日早报优先于专注/普通 Toast：专注态不吞提醒、也不阻断后续轮询
            RunDailyBrief(reminder, events, now);

            if (reminder.FocusEnabled) RunFocus(reminder, events, now);
            else
            {
                // In normal mode the widget is hidden and any temp-close is cleared on every tick.
                HideWidget();
                ClearTempClose();
                RunNormal(reminder, events, now);
            }
        }
        catch { /* 提醒链路不得影响主程序 */ }
    }

    /// <summary>
    /// 每日课程早报：与「提前 N 分钟上课」独立；全天仅一次。
    /// </summary>
    private void RunDailyBrief(ReminderSettings reminder, List<ClassEvent> events, DateTime now)
    {
        if (!reminder.DailyBrief) return;
        var todayDate = DateOnly.FromDateTime(now);
        // A plan fires only when four checks pass: its trigger has passed, it is no more than
        // CatchupMinutes old, its mark differs from the persisted one, and its key is new this
        // session.
        foreach (var plan in DailyBriefMath.Plans(events, reminder, todayDate))
        {
            if (plan.TriggerAt > now) continue;              // 触发点还没到
            if (now - plan.TriggerAt > TimeSpan.FromMinutes(DailyBriefMath.CatchupMinutes)) continue; // 太久之前（启动恢复等）就算了
            if (string.Equals(reminder.LastBriefMark, plan.Mark, StringComparison.Ordinal)) continue; // 全天唯一
            var briefKey = "brief|" + plan.Mark;
            if (!_fired.Add(briefKey)) continue;
            ToastChannel.Show(plan.Title, plan.SummaryText, channelKey: "brief");
            // The mark is persisted so the brief does not repeat after a restart on the same day.
            reminder.LastBriefMark = plan.Mark;
            AppState.Save();
        }
    }

    private void RunNormal(ReminderSettings reminder, List<ClassEvent> events, DateTime now)
    {
        var today = DateOnly.FromDateTime(now);
        foreach (var e in events)
        {
            if (e.Date != today) continue;                   // 仅触发今日事件
            foreach (var adv in reminder.Advances)
            {
                // Fires when 0 ≤ now − trigger ≤ 1 min. For a trigger at 07:50, a tick at 07:50:03
                // fires and a tick at 07:51:05 is skipped. With 5 s ticks, a running app lands in
                // the window.
                var trigger = e.TriggerAt(adv);
                if (trigger > now) continue;
                if (now - trigger > TimeSpan.FromMinutes(1)) continue;   // 1 分钟容差
                // The advance is part of the key, so each configured advance fires on its own; a
                // repeated advance value fires once.
                var key = Key(e, adv, "start");
                if (!_fired.Add(key)) continue;
                // An advance of 0 uses the "class has started" wording.
                var title = adv == 0 ? "《" + e.Course.Name + "》上课了" : $"《{e.Course.Name}》还有{ReminderMath.MinutesText(adv)}上课";
                var body = e.TimeRangeText + " · " + e.CompactSlotLabel;
                if (!string.IsNullOrWhiteSpace(e.Course.Room)) body += " · " + e.Course.Room;
                if (!string.IsNullOrWhiteSpace(e.Course.Teacher)) body += "\n" + e.Course.Teacher;
                ToastChannel.Show(title, body, channelKey: "class");
            }
            // Uses the same one-minute window on the end time. The kind "end" keeps it apart from
            // the start key with advance 0.
            if (reminder.EndReminder)
            {
                var trigger = e.EndDateTime;
                if (trigger <= now && now - trigger <= TimeSpan.FromMinutes(1))
                {
                    var key = Key(e, 0, "end");
                    if (_fired.Add(key))
                    {
                        var title = "《" + e.Course.Name + "》下课了";
                        var body = e.TimeRangeText + " · " + e.CompactSlotLabel;
                        if (!string.IsNullOrWhiteSpace(e.Course.Room)) body += " · " + e.Course.Room;
                        ToastChannel.Show(title, body, channelKey: "class");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Identifies an event by date, course name and start text, plus the advance and a kind tag.
    /// </summary>
    private static string Key(ClassEvent e, int advance, string kind) => $"{e.Date}|{e.Course.Name}|{e.StartText}|{advance}|{kind}";

    private void RunFocus(ReminderSettings reminder, List<ClassEvent> events, DateTime now)
    {
        // Limits the advance to the range 0 to FocusAdvanceCap.
        int advance = Math.Clamp(reminder.FocusAdvanceMinutes, 0, ReminderMath.FocusAdvanceCap);
        bool countdownOn = reminder.FocusBreakCountdown;

        // With break countdown on, events are split at gaps using the slot table before being
        // grouped into blocks.
        var working = countdownOn ? ReminderMath.SplitEventsAtGaps(events, AppState.Data.Slots) : events;
        var blocks = ReminderMath.BuildClassBlocks(working);

        FocusState? state = null;
        // The first block that yields a state wins.
        foreach (var block in blocks)
        {
            var s = ReminderMath.FocusStateFor(block, now, advance);
            if (s is not null) { state = s; break; }
        }

        // Stored even when null; the widget's close callback reads it to build the temp-close key.
        LastFocus = state;

        if (state is null) { HideWidget(); ClearTempClose(); _tray?.SetTooltip("大学课程表"); return; }

        // A temp-close ends once the focused event differs by date or course id.
        if (_tempClosedKey is not null && !string.Equals(_tempClosedKey, EventKey(state.Event), StringComparison.Ordinal))
            ClearTempClose();

        // With the banner on, the widget shows the countdown form, which may be null and hide it;
        // toasts below still use the raw state.
        FocusState? widgetState = reminder.FocusBanner
            ? ReminderMath.ToCountdownState(state, now)
            : state;

        if (widgetState is null) { HideWidget(); _tray?.SetTooltip("大学课程表"); }
        else
        {
            var title = ReminderMath.FocusTitle(widgetState, breakOn: countdownOn, showSeconds: reminder.WidgetShowSeconds);
            var name = widgetState.Event.Course.Name;

            // Style, side and seconds are pushed every tick, so settings changes apply without
            // recreating the widget.
            EnsureWidget();
            _widget!.Style = reminder.WidgetStyle;
            _widget!.Placement = reminder.WidgetSide;
            _widget!.ShowSeconds = reminder.WidgetShowSeconds;
            // 预览提交后的宽限窗内不执行显隐，避免把用户刚点的预览挤掉；
            // 手动关闭且事项未切换 → 不拉起。
            if (DateTime.Now >= _previewGuardUntil && !_widget.UserClosed)
            {
                // When a ring window exists, its bounds are passed and the remaining fraction is
                // null; otherwise the current fraction is passed with default times.
                var ring = RingWindowOf(widgetState, reminder.FocusAdvanceMinutes, countdownOn);
                _widget!.Update(name, title,
                    AccentOf(widgetState.Event.Course),
                    ProgressOf(widgetState, now),
                    ring is null ? RingRemainingOf(widgetState, now, reminder.FocusAdvanceMinutes, countdownOn) : (double?)null,
                    ring?.Start ?? default, ring?.End ?? default);
                var pw = ProgressWindowOf(widgetState);
                _widget!.SetProgressWindow(pw?.Start, pw?.End);
                _widget!.Show();
            }
            _tray?.SetTooltip(name + "\n" + title);
        }

        // Toasts for focus phases are sent only in banner mode.
        if (!reminder.FocusBanner) return;

        // Toast 决策仍用 state
        var tKey = Key(state.Event, 0, $"{state.Phase}|{state.IndexInBlock}");
        // One toast per event, phase and position in the block per day.
        if (!_fired.Add(tKey)) return;
        if (state.Phase == FocusPhase.StartAck)
        {
            var body = state.Event.TimeRangeText + " · " + state.Event.CompactSlotLabel;
            // In a split block, the start toast after a break says "continue class" instead of
            // "class started".
            bool resumeAfterBreak = countdownOn && ReminderMath.ResumesAfterBreak(state);
            var title = "《" + state.Event.Course.Name + "》" + (resumeAfterBreak ? "继续上课" : "上课了");
            ToastChannel.Show(title, body, channelKey: "focus");
        }
        else if (state.Phase == FocusPhase.EndAck)
        {
            var body = state.Event.TimeRangeText + " · " + state.Event.CompactSlotLabel;
            // Ending into a following break says "break" instead of "class over".
            bool breakCountdown = countdownOn && ReminderMath.BreakFollows(state);
            var title = "《" + state.Event.Course.Name + "》" + (breakCountdown ? "课间休息" : "下课了");
            ToastChannel.Show(title, body, channelKey: "focus");
        }
    }

    /// <summary>
    /// Only the In phase has progress. For a class from 08:00 to 08:45 at 08:15, the result is
    /// 900/2700 ≈ 0.33.
    /// </summary>
    private static double ProgressOf(FocusState state, DateTime now)
    {
        if (state.Phase != FocusPhase.In) return 0;
        var e = state.Event;
        double total = (e.EndDateTime - e.StartDateTime).TotalSeconds;
        if (total <= 0) return 0;
        return Math.Clamp((now - e.StartDateTime).TotalSeconds / total, 0, 1);
    }

    /// <summary>进度窗：上课即本节真实时长。</summary>
    private static (DateTime Start, DateTime End)? ProgressWindowOf(FocusState state)
    {
        if (state.Phase != FocusPhase.In) return null;
        var e = state.Event;
        return e.EndDateTime > e.StartDateTime ? (e.StartDateTime, e.EndDateTime) : null;
    }

    /// <summary>环倒计时即时剩余比例（刚上课强制 1；无窗口为 0；其余按窗口边界，制于 [0,1]）。</summary>
    private static double RingRemainingOf(FocusState state, DateTime now, int advanceMinutes, bool breakOn)
    {
        // For a window from 07:50 to 08:00 at 07:56, the result is 240/600 = 0.4.
        if (state.Phase == FocusPhase.StartAck) return 1.0;   // 上课：环满。
        var w = RingWindowOf(state, advanceMinutes, breakOn);
        if (w is not (DateTime s, DateTime eEnd)) return 0;   // 无窗口：空环。
        double total = (eEnd - s).TotalSeconds;
        if (total <= 0) return 0;
        return Math.Clamp((eEnd - now).TotalSeconds / total, 0, 1);
    }

    /// <summary>环倒计时窗口。
    /// 即将上课 → 上一节结束（课间倒计时开启时）或开课前 advanceMinutes 分钟，到开课；上课 → 本节起止。</summary>
    private static (DateTime Start, DateTime End)? RingWindowOf(FocusState state, int advanceMinutes, bool breakOn)
    {
        var e = state.Event;
        switch (state.Phase)
        {
            case FocusPhase.Pre:
                DateTime start = e.StartDateTime;
                // With the break countdown on and IndexInBlock above 1, the window starts at the
                // end of Block[IndexInBlock − 2]. Otherwise it starts advanceMinutes before the
                // start, with at least 1 minute: an advance of 0 gives 07:59 to 08:00.
                DateTime lo = breakOn && state.IndexInBlock > 1
                    ? state.Block[state.IndexInBlock - 2].EndDateTime
                    : start.AddMinutes(-Math.Max(advanceMinutes, 1));
                // Returns null when the lower bound is not before the start.
                return start > lo ? (lo, start) : null;

            case FocusPhase.In:
                return e.EndDateTime > e.StartDateTime ? (e.StartDateTime, e.EndDateTime) : null;

            default:
                return null;
        }
    }

    private string AccentOf(Course course)
    {
        // The index is the position of the course name among the distinct names in list order; an
        // unknown name falls back to 0.
        var names = AppState.Data.Courses.Select(c => c.Name).Distinct(StringComparer.Ordinal).ToList();
        int index = names.IndexOf(course.Name);
        if (index < 0) index = 0;
        return CoursePalette.Resolve(course.Name, course.Color, index).HexBg;
    }

    private void EnsureWidget()
    {
        if (_widget is not null) return;
        _widget = new TaskbarFocusWidget(
            AppState.Data.Reminder.WidgetSide,
            AppState.Data.Reminder.WidgetStyle);
        // Widget callbacks are queued onto the dispatcher, so settings writes and window calls
        // happen on its thread.
        _widget.SideChanged = isLeft => _queue.TryEnqueue(() =>
        {
            AppState.Data.Reminder.WidgetSide = isLeft ? "left" : "right";
            AppState.Save();
        });
        _widget.OpenApp = () => _queue.TryEnqueue(() =>
        {
            if (RestoreRequested is not null) RestoreRequested();
            else App.ShowMainWindow();
        });
        _widget.OpenWidgetSettings = () => _queue.TryEnqueue(() => App.ShowWidgetSettings());
        _widget.ClosedByUser = () => _queue.TryEnqueue(async () =>
        {
            // Records the current focus event; RunFocus keeps the widget closed until the event
            // changes.
            _tempClosedKey = EventKey(LastFocus?.Event);
            TempCloseChanged?.Invoke();                      // 让托盘显示菜单项立刻出现
            try { await ShowTemporaryCloseHintAsync(); } catch { }
        });
    }

    private async System.Threading.Tasks.Task ShowTemporaryCloseHintAsync()
    {
        // Skipped if the hint is already open or was dismissed for good.
        if (_hintShowing || AppState.Data.Reminder.WidgetCloseHintDismissed) return;
        _hintShowing = true;
        try
        {
            var dlg = new UniversitySchedule.Win.Dialogs.WidgetCloseHintWindow();
            dlg.Activate();
            var r = await dlg.Result;
            if (r == UniversitySchedule.Win.Dialogs.WidgetCloseHintChoice.NeverAgain)
            {
                AppState.Data.Reminder.WidgetCloseHintDismissed = true;
                AppState.Save();
            }
            else if (r == UniversitySchedule.Win.Dialogs.WidgetCloseHintChoice.Cancel)
            {
                // Cancel undoes the close the same way RestoreWidget does.
                ClearTempClose();                            // 复用现有撤销逻辑：清回临时关闭 + 重读状态
                RefreshNow();
            }
        }
        finally { _hintShowing = false; }
    }

    private void HideWidget()
    {
        if (DateTime.Now < _previewGuardUntil) return;       // 预览提交后的静默窗口
        _widget?.Hide();
    }

    /// <summary>「预览浮窗」：立即以测试状态显示，31 秒内不受调度显隐影响。</summary>
    public void PreviewFocus()
    {
        EnsureWidget();
        _widget!.Style = AppState.Data.Reminder.WidgetStyle;
        _widget!.Placement = AppState.Data.Reminder.WidgetSide;
        _widget!.ShowSeconds = AppState.Data.Reminder.WidgetShowSeconds;
        ClearTempClose();
        _widget.ShowTest();
        // Sets the guard that holds off scheduled show/hide after the preview.
        _previewGuardUntil = DateTime.Now.AddSeconds(31);    // 30s 到时 + 1s 容差
    }

    public void Dispose()
    {
        // The timer is stopped before the widget goes, so no tick runs against a disposed widget;
        // the tray is only referenced here and is left alone.
        _timer.Stop();
        _widget?.Dispose(); _widget = null;
    }
}
