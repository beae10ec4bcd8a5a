/*
 * Appends unhandled exceptions from three sources — the AppDomain, unobserved tasks and the XAML
 * application — to crash.log in the data directory. Each entry carries a timestamp and the source
 * tag.
 */
using UniversitySchedule.Core;

namespace UniversitySchedule.Win.Platform;

/// <summary>未处理的异常追加写到数据目录的 crash.log，方便用户反馈问题。</summary>
public static class CrashLog
{
    public static string FilePath => Path.Combine(DataPaths.Root, "crash.log");

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("AppDomain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("Task", e.Exception);
            // Marking the exception observed keeps an unobserved task fault from being escalated
            // by the runtime after it has been logged.
            e.SetObserved();
        };
        // The XAML hook is attached only if an Application exists when Install runs, so calling
        // Install before the app object is created skips it.
        if (Microsoft.UI.Xaml.Application.Current is { } app)
            app.UnhandledException += (_, e) => Write("XAML", e.Exception);
    }

    private static void Write(string source, Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(DataPaths.Root);
            // Entries are separated by a blank line; a non-Exception object from the AppDomain
            // event becomes null and logs an empty message.
            File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { /* 日志写不进去也不能再抛 */ }
    }
}
