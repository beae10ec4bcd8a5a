/*
 * Sends Windows toast notifications under the app's AUMID. It builds ToastGeneric XML from a title
 * and body, replaces earlier toasts that share a channel key, and reports whether the system
 * accepted the toast. Clicking a toast restores the main window.
 */
using System.Security;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace UniversitySchedule.Win.Platform;

/// <summary>系统通知（Windows 通知中心），用 ShellIdentity 的 AppUserModelID 发出。
/// channelKey 作为通知的 Tag：同一频道的新通知替换旧的。点通知把主窗口带到前面。</summary>
public static class ToastChannel
{
    /// <summary>
    /// A new notifier is created on each access.
    /// </summary>
    private static ToastNotifier Notifier => ToastNotificationManager.CreateToastNotifier(ShellIdentity.Aumid);

    public static bool Supported
    {
        get
        {
            try { return Notifier.Setting == NotificationSetting.Enabled; }
            catch { return false; }
        }
    }

    /// <summary>发出一条通知；系统没接收（被关掉、身份没注册上）返回 false。</summary>
    public static bool Show(string title, string body, string channelKey)
    {
        try
        {
            // The body is split at the first newline only: "A\nB\nC" gives lines "A" and "B\nC",
            // and with the title that makes three text elements.
            var lines = body.Split('\n', 2);
            // Each piece is XML-escaped, so characters like < or & in course names do not break
            // LoadXml.
            var texts = string.Concat(new[] { title }.Concat(lines).Select(t => $"<text>{SecurityElement.Escape(t)}</text>"));
            var xml = new XmlDocument();
            xml.LoadXml($"<toast launch=\"--activated\"><visual><binding template=\"ToastGeneric\">{texts}</binding></visual></toast>");
            // Tag plus the fixed Group is what lets a newer toast on the same channel replace the
            // older one.
            var toast = new ToastNotification(xml) { Tag = channelKey, Group = "UniversitySchedule" };
            toast.Activated += (_, _) => App.Root?.RestoreFromBackground();
            var notifier = Notifier;
            NotificationSetting setting;
            try { setting = notifier.Setting; }
            catch { setting = NotificationSetting.Enabled; } // 非打包应用发出第一条通知前读它会抛：不算被关掉
            // A setting other than Enabled, such as disabled by the user or policy, returns false
            // without showing.
            if (setting != NotificationSetting.Enabled) return false;
            notifier.Show(toast);
            return true;
        }
        catch { return false; }
    }

    public static bool ShowTest() => Show("测试通知", "能看到这条，上课提醒就能正常弹出。", "test");
}
