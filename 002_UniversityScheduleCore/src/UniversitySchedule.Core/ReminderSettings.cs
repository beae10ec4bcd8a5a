/*
 * Holds the reminder preferences stored in AppData.Reminder. Mode selects normal, focus or off,
 * and Advances turns the raw AdvanceMinutes list into a sorted list of lead times with no
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UniversitySchedule.Core;

/// <summary>
/// 上课提醒偏好：normal 与 focus 共享 Advances 档位，off 关闭提醒。
/// </summary>
public sealed class ReminderSettings
{
    public string Mode { get; set; } = "normal"; // normal | focus | off
    public List<int> AdvanceMinutes { get; set; } = new() { 20, 0 }; // 提前分钟档位（可多选组合）
    public int FocusAdvanceMinutes { get; set; } = 10;
    public bool FocusBanner { get; set; } = true;
    public bool EndReminder { get; set; }
    public bool FocusBreakCountdown { get; set; }
    public bool WidgetShowSeconds { get; set; } = false;
    public string WidgetSide { get; set; } = "left";
    public string LastMode { get; set; } = "normal";
    public string WidgetStyle { get; set; } = "classic";
    public int BriefAdvanceMinutes { get; set; } = DailyBriefMath.AdvanceDefault;
    public int BriefGapMinutes { get; set; } = DailyBriefMath.GapDefault;
    public bool DailyBrief { get; set; } = false;
    public bool WidgetCloseHintDismissed { get; set; } = false;

    public ReminderSettings Clone() => (ReminderSettings)MemberwiseClone();

    /// <summary>
    /// Enabled is true for any mode other than "off", including unrecognised values; FocusEnabled
    /// needs exactly "focus".
    /// </summary>
    public bool Enabled => Mode != "off";
    public bool FocusEnabled => Mode == "focus";

    public List<int> Advances
    {
        get
        {
            // Drops negative values, caps each at ReminderMath.AdvanceMax, removes duplicates and
            // sorts ascending, so {20, 0, 20, -5} gives {0, 20}. An empty result becomes {0}, so
            // the list always has at least one entry.
            var list = AdvanceMinutes.Where(x => x >= 0).Select(x => Math.Min(x, ReminderMath.AdvanceMax)).Distinct().OrderBy(x => x).ToList();
            return list.Count > 0 ? list : new List<int> { 0 };
        }
    }
    public string LastBriefMark { get; set; } = "";
}
