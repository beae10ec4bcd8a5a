/*
 * Keeps one running copy per user session. TryAcquire uses a named mutex, and a named auto-reset
 * event lets a second launch wake the first. QuitSignal uses a second named event so a launch with
 * --quit can ask the running copy to exit. Each listener runs on its own background thread.
 */
using Microsoft.UI.Dispatching;

namespace UniversitySchedule.Win.Platform;

/// <summary>单实例：第一个进程持有命名互斥量并等待「唤醒」事件；后来的进程只发事件让前者把窗口带到前面，然后退出。</summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\UniversitySchedule.Win.Instance";
    private const string ActivateEventName = @"Local\UniversitySchedule.Win.Activate";
    /// <summary>
    /// Held in a static field so the mutex handle stays referenced for the process's lifetime.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>拿到单实例返回 true；已有实例时唤醒它并返回 false。activateExisting 在 UI 线程上调用。</summary>
    public static bool TryAcquire(Action activateExisting)
    {
        // Requesting initial ownership with createdNew tells whether another process already
        // created the mutex.
        _mutex = new Mutex(true, MutexName, out var createdNew);
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        if (!createdNew)
        {
            // Auto-reset means each Set releases a single WaitOne in the first process, which then
            // brings its window forward.
            signal.Set();
            return false;
        }

        // The dispatcher is captured here, so TryAcquire must be called on the UI thread for
        // activateExisting to run there.
        var queue = DispatcherQueue.GetForCurrentThread();
        new Thread(() =>
        {
            while (signal.WaitOne()) queue.TryEnqueue(() => activateExisting());
        }) { IsBackground = true, Name = "SingleInstance" }.Start();
        return true;
    }
}

/// <summary>--quit：让正在运行的实例退出。</summary>
public static class QuitSignal
{
    private const string EventName = @"Local\UniversitySchedule.Win.Quit";

    public static void Request()
    {
        // Only an existing event is opened; if no instance is listening, the request does nothing.
        if (EventWaitHandle.TryOpenExisting(EventName, out var handle))
            using (handle) handle.Set();
    }

    /// <summary>收到退出请求时在后台线程调用 onQuit，由它自己转到 UI 线程。</summary>
    public static void Listen(Action onQuit)
    {
        // Unlike TryAcquire, the callback runs directly on the background thread, once per signal.
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        new Thread(() =>
        {
            while (handle.WaitOne()) onQuit();
        }) { IsBackground = true, Name = "QuitSignal" }.Start();
    }
}
