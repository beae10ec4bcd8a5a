/*
 * Brings a WinUI window to the foreground through user32 calls, because Activate alone may only
 * flash the taskbar button. BringToFront gets the handle and restores the window if it is
 * minimized. It attaches this thread's input to the foreground thread, toggles topmost to raise
 * the Z-order, then calls BringWindowToTop and SetForegroundWindow, with SwitchToThisWindow as a
 * follow-up. The attachment is undone in a finally block, and Activate is called at the end on
 * every path.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace UniversitySchedule.Win.Platform;

/// <summary>
/// 把窗口稳定地置顶到最前。
///
/// WinUI 的 <c>Window.Activate()</c> 只是"请求激活"：当本进程不是当前前台
/// 进程、或前台被其它窗口占着时，窗口只会在任务栏闪烁，不一定真正弹出来。
/// 加上置顶/取消置顶会把 Z 序顶到最前，再用 SetForegroundWindow、
/// AttachThreadInput 强制争夺前台。
///
/// ★ 不修改应用级的全局置顶开关。
/// </summary>
internal static class WindowActivator
{
    // SW_RESTORE：还原被最小化的窗口
    private const int SwRestore = 9;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    /// <summary>
    /// These flags change Z-order only: no move, no resize, no activation, and the window is shown;
    /// the zero position and size arguments are therefore ignored.
    /// </summary>
    private const uint ZOrderOnly = SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow;

    /// <summary>
    /// These are the special insert-after handles for SetWindowPos, HWND_TOPMOST and
    /// HWND_NOTOPMOST.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);
    private static readonly IntPtr HwndNotopmost = new(-2);

    // CA1060：原生互操作类型属于平台实现边界，这里直接保留 user32.dll 导入。
#pragma warning disable CA1060
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // SetForegroundWindow 未生效时的补救：在已附加线程输入队列、
    // 并已把目标挪到 Z 序首位的前提下再尝试切换前台。
    [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
    private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
#pragma warning restore CA1060

    /// <summary>
    /// 把窗口带到前台。顺序：还原 → 顶-非顶置法抬 Z 序 → 线程输入队列附加 →
    /// BringWindowToTop + SetForegroundWindow → 必要时再补一次 SwitchToThisWindow。
    /// </summary>
    public static void BringToFront(Window window)
    {
        IntPtr hwnd;
        try { hwnd = WindowNative.GetWindowHandle(window); }
        catch { hwnd = IntPtr.Zero; }

        // Without a handle none of the native steps can run, so only the plain Activate request is
        // made.
        if (hwnd == IntPtr.Zero)
        {
            SafeActivate(window);
            return;
        }

        if (IsIconic(hwnd))
            ShowWindow(hwnd, SwRestore);

        // 抢前台被系统拒绝的根源：只有"当前前台进程"有资格改前台。先把本线程挂到
        // 前台窗口的输入队列上（仅在不是同一线程时），之后激活就像发生在前台进程里。
        var fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var ourThread = GetCurrentThreadId();
        // Input is attached only when a foreground thread exists and differs from ours; attached
        // records whether the call succeeded, so the finally block detaches only what was
        // attached.
        var attached = fgThread != 0 && fgThread != ourThread
                       && AttachThreadInput(ourThread, fgThread, true);
        try
        {
            // 顶置法：先往 TOPMOST 插一次，再立刻撤掉 TOPMOST。TOPMOST 本身会把窗口
            // 叠到所有普通窗口之上，撤掉它的一瞬间它仍留在该组最前；再 BringWindowToTop
            // + SetForegroundWindow，系统就会把它轻推到普通层的最前面。
            SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, ZOrderOnly);
            // Removing topmost at once leaves the window in the normal layer, but at its front.
            SetWindowPos(hwnd, HwndNotopmost, 0, 0, 0, 0, ZOrderOnly);
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
            if (GetForegroundWindow() != hwnd)
            {
                // SetForegroundWindow 未生效时再补一次 SwitchToThisWindow。
                SwitchToThisWindow(hwnd, true);
            }
        }
        finally
        {
            // Detaching ends the shared input state (focus, active window, key state) between the
            // two threads.
            if (attached) AttachThreadInput(ourThread, fgThread, false);
        }

        // Activate is also called after the native steps, so the WinUI activation request is made
        // on every path.
        SafeActivate(window);
    }

    private static void SafeActivate(Window window)
    {
        try { window.Activate(); }
        catch { /* 某些状态下窗口已不可激活，不影响前台争抢本身 */ }
    }
}
