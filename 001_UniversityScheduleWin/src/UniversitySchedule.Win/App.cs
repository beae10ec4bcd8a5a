/*
 * Starts the desktop app and holds the process-wide state its windows share: the schedule store,
 * the main and onboarding windows, and optional scheduler and tray hooks. On launch it handles a
 * quit request and makes sure only one instance runs. It then loads and applies settings before
 * choosing a window from the command line. Onboarding shows when a step is passed, or when setup
 * is unfinished and no page is requested; otherwise the main window is created, and it stays
 * hidden under --background.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;

using System;
using System.Linq;

namespace UniversitySchedule.Win;

public partial class App : Application
{
    public static ScheduleStore Store { get; } = new();
    public static MainWindow? Root { get; private set; }
    public static OnboardingWindow? Onboarding { get; private set; }
    public static void RegisterOnboarding(OnboardingWindow window) => Onboarding = window;
    /// <summary>
    /// Dialogs need an owner window, so the main window is used when present and the onboarding
    /// window before it exists.
    /// </summary>
    public static Window? PickerOwner => (Window?)Root ?? Onboarding;
    public static ReminderScheduler? Scheduler { get; set; }
    public static TrayIcon? Tray { get; set; }

    public static void ShowMainWindow()
    {
        if (Root is null)
        {
            Root = new MainWindow();
            Root.Activate();
        }
        else
        {
            // Activation is queued on the window's own dispatcher so it runs on that window's UI
            // thread whatever thread calls this.
            Root.DispatcherQueue.TryEnqueue(() => Root.Activate());
        }
    }

    public static void ShowWidgetSettings()
    {
        // ShowMainWindow assigns Root, so the null-conditional call reaches the newly created
        // window.
        if (Root is null) { ShowMainWindow(); Root?.OpenWidgetSettings(); }
        else Root.OpenWidgetSettings();
    }

    public static void ActivateExistingWindow()
    {
        if (Root is not null) Root.RestoreFromBackground();
        else Onboarding?.Activate();
    }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        CrashLog.Install();
        // A --quit argument only raises the quit signal and exits this process without building
        // any UI.
        if (System.Environment.GetCommandLineArgs()
            .Any(a => a.Equals("--quit", StringComparison.OrdinalIgnoreCase)))
        {
            QuitSignal.Request();
            Environment.Exit(0);
            return;
        }
        // If another instance already holds the lock, this process exits; ActivateExistingWindow
        // is the callback handed over for activation requests.
        if (!SingleInstance.TryAcquire(ActivateExistingWindow))
        {
            Environment.Exit(0);
            return;
        }
        QuitSignal.Listen(() =>
        {
            if (Root is null) Environment.Exit(0);
            else Root.DispatcherQueue.TryEnqueue(Root.ExitApp);
        });
        AppFont.Apply();
        Store.Load();
        // Any failure from auto-start reconciliation is swallowed so startup continues, and the
        // store is saved only when Reconcile returns true.
        try { if (AutoStart.Reconcile()) Store.Save(); } catch { }
        AppTheme.Apply();
        ShellIdentity.Ensure();
        var launchArgs = System.Environment.GetCommandLineArgs();
        bool pageRequested = launchArgs.Any(a => a.StartsWith("--page", StringComparison.OrdinalIgnoreCase));
        var onboardArg = launchArgs.FirstOrDefault(a => a.StartsWith("--onboarding-step", StringComparison.OrdinalIgnoreCase));
        if (onboardArg is not null)
        {
            // "--onboarding-step=2" opens at step 2, while a missing or unparsable value leaves
            // step at 0.
            int.TryParse(onboardArg.Contains('=') ? onboardArg[(onboardArg.IndexOf('=') + 1)..] : "0", out int step);
            RegisterOnboarding(new OnboardingWindow(step));
            Onboarding!.Activate();
        }
        else if (!Store.Data.Settings.OnboardingDone && !pageRequested)
        {
            RegisterOnboarding(new OnboardingWindow());
            Onboarding!.Activate();
        }
        else
        {
            bool background = launchArgs.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase));
            Root = new MainWindow();
            if (!background) Root.Activate();
            var preview = launchArgs.FirstOrDefault(a => a.StartsWith("--widget-preview", StringComparison.OrdinalIgnoreCase));
            if (preview is not null)
            {
                int q = preview.IndexOf('=');
                // Only "left" or "right" is accepted, and any other value keeps the stored side.
                if (q > 0) { var v = preview[(q + 1)..]; if (v == "left" || v == "right") Store.Data.Reminder.WidgetSide = v; }
                Scheduler?.PreviewFocus();
            }
            // --activated shows the window even when --background was also given.
            if (launchArgs.Any(a => a.StartsWith("--activated", StringComparison.OrdinalIgnoreCase)))
                Root.Activate();
        }

    }
}
