/*
 * Hosts the app's single window. It builds the navigation rail icons, picks the start page from a
 * "--page" command-line argument and stacks that page's ancestors beneath it so back and crumbs
 * work. It suppresses the frame's own transition and plays its own slide and fade animations
 * around frame navigations. Theme, blur, transparency and pure-black settings, plus the OS dark
 * state, are folded into a signature string so OnDataChanged reapplies theming only when one of
 * them changes. The caller passes the entry direction to OnContentNavigated through _nextFrom,
 * while _skipEnter, _jumping, _allowBack and _leaving decide which navigations animate. It also
 * starts reminders and the tray icon, sends window closing to hide-to-tray or a full exit, and
 * checks for a JW refresh at launch and every minute after that.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;
using UniversitySchedule.Win.Pages;
using UniversitySchedule.Win.Platform;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;
using Colors = Microsoft.UI.Colors;

namespace UniversitySchedule.Win;

/// <summary>
/// Main window: fluent navigation rail, crumb bar, theme cycling and a sliding
/// page transition on every navigation.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Kept in fields so a rail item's icon can replay its animation when invoked, and so the menu
    /// icon can switch between the open and closed pane states.
    /// </summary>
    private PathIcon? _calendarIcon, _documentIcon, _personIcon, _menuIcon;
    /// <summary>
    /// Cached OS dark-mode state. It is compared with a fresh read on activation and is part of the
    /// theme signature, so an OS change alone still counts as a theme change.
    /// </summary>
    private bool _systemDark = SystemThemeWatcher.IsDark();
    /// <summary>
    /// Disposed in the Closed handler.
    /// </summary>
    private SystemThemeWatcher? _themeWatch;

    /// <summary>
    /// One-minute timer that drives CheckDailyRefreshAsync; it is stopped when the window closes.
    /// </summary>
    private DispatcherQueueTimer? _jwTimer;
    /// <summary>
    /// Day of the last daily-refresh attempt. MinValue means no attempt yet. It limits the daily
    /// refresh to at most one attempt per day in this process, even when that attempt fails.
    /// </summary>
    private DateOnly _dailyAttemptDate = DateOnly.MinValue;
    /// <summary>
    /// Blocks a second sync from starting while one is still being awaited, for example when the
    /// launch check and a timer tick overlap.
    /// </summary>
    private bool _autoRefreshing;
    /// <summary>
    /// Set once by ExitApp. Later exit calls return at once, and OnWindowClosing lets the close go
    /// through.
    /// </summary>
    private bool _exiting;

    // P/Invoke so the taskbar, alt-tab and title bar use this window's own icon rather than the
    // generic one the OS picks for an unpackaged WinUI app.
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr hinst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

    /// <summary>
    /// Used to send WM_SETICON straight to the window handle.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x0010;
    private const uint WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0, ICON_BIG = 1, ICON_SMALL2 = 2;
    /// <summary>
    /// Icon handles returned by LoadImage are held for the window's lifetime; zero means that size
    /// failed to load.
    /// </summary>
    private nint _iconBig, _iconSmall, _iconSmall2;
    /// <summary>
    /// Signature of the last applied theme. It starts empty, so the first comparison always
    /// differs.
    /// </summary>
    private string _themeSignature = "";
    /// <summary>
    /// Either "solid" or "backdrop|&lt;kind&gt;", whichever ApplyBackdrop last installed. It starts
    /// empty, so the first call counts as a change.
    /// </summary>
    private string _backdropSignature = "";
    /// <summary>
    /// The transparency kind the current SystemBackdrop was created for; it is empty when no
    /// backdrop is set.
    /// </summary>
    private string _backdropKind = "";

    /// <summary>
    /// Direction for the next page entry. It is set just before a navigation and consumed (reset to
    /// Auto) by SlideInNewPage.
    /// </summary>
    private EnterFrom _nextFrom;
    /// <summary>
    /// While true, entered pages appear at full opacity with no slide. It is set while the start
    /// stack or the widget-settings stack is being built.
    /// </summary>
    private bool _skipEnter;
    /// <summary>
    /// Set while a crumb jumps back several entries, so OnContentNavigating lets each GoBack
    /// through without the exit fade.
    /// </summary>
    private bool _jumping;
    /// <summary>
    /// One-shot pass that keeps the GoBack issued after the exit fade from being cancelled and
    /// faded a second time.
    /// </summary>
    private bool _allowBack;
    /// <summary>
    /// True while an exit fade runs; during that time other back navigations are not intercepted.
    /// </summary>
    private bool _leaving;

    /// <summary>
    /// Slide offset in pixels, used for both entry and exit.
    /// </summary>
    private const double Slide = 28;
    /// <summary>
    /// Durations in milliseconds. Drill-in and back entries use EnterMs, tab switches use the
    /// shorter TabMs, and the back exit fade uses ExitMs.
    /// </summary>
    private const double EnterMs = 300;
    private const double TabMs = 220;
    private const double ExitMs = 200;

    public MainWindow()
    {
        InitializeComponent();
        // Content draws under the title bar, and DragArea becomes the region the user drags the
        // window by.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragArea);
        CreateNavIcons();
        // ThemeModeOf maps the saved preference to 0, 1 or 2, and ThemeIcons.VisOf combines that
        // with the OS state to pick the initial icon.
        ThemeItem.Icon = ThemeIcons.Make(ThemeIcons.VisOf(ThemeModeOf(AppState.Data.Settings.Theme), _systemDark));
        SetWindowIcon();
        // Requests 1280x840, which ResizeAndCenter shrinks to fit the display's work area.
        ResizeAndCenter(1280, 840);

        // Subscribe before loading the first page so a system change during start-up is applied
        // rather than lost on a page navigation that predates the subscription.
        _themeWatch = new SystemThemeWatcher(this, OnSystemThemeChanged, AppTheme.RefreshAccent);
        // On any activation other than deactivation, under the "system" preference, a fresh OS
        // read that differs from the cached value is applied.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated
                && AppState.Data.Settings.Theme == "system"
                && SystemThemeWatcher.IsDark() != _systemDark)
            {
                OnSystemThemeChanged();
            }
        };
        AppState.DataChanged += OnDataChanged;
        // The pane's open state is restored from the saved settings.
        Nav.IsPaneOpen = AppState.Data.Settings.SidebarOpen;

        var target = ResolveStartPage();
        // Root is true for every Mine-branch start page, so the Mine rail item is selected;
        // otherwise Schedule is selected.
        Nav.SelectedItem = target.Root ? MineItem : ScheduleItem;
        // Start-up navigations appear with no slide; the flag is cleared once the stack is built.
        _skipEnter = true;
        if (target.Root)
        {
            // Land on the root and push parents so back/crumbs behave as if the page were reached
            // by drilling in rather than opened cold.
            ContentFrame.Navigate(typeof(MinePage), null, Quiet());
            // Example: "--page courses" gives CourseListPage with ancestors {MinePage,
            // CourseManagePage}. MinePage is skipped because it is already loaded, so the stack
            // becomes Mine → CourseManage → CourseList, and two backs reach Mine.
            var stack = AncestorsOf(target.Page);
            foreach (var p in stack)
            {
                if (p != typeof(MinePage))
                {
                    ContentFrame.Navigate(p, null, Quiet());
                }
            }

            // For "--page mine" the target is the root itself, so no second Mine entry is pushed.
            if (target.Page != typeof(MinePage))
            {
                ContentFrame.Navigate(target.Page, null, Quiet());
            }
        }
        else
        {
            // The non-root default is a single Schedule entry with no history.
            ContentFrame.Navigate(target.Page, null, Quiet());
        }
        _skipEnter = false;

        // Sets the menu icon to match the restored pane state, without animation.
        NavIcon.SetMenuState(_menuIcon!, Nav.IsPaneOpen, animate: false);
        UpdateCollapseItem();
        // Besides applying the theme, this records the first signature that OnDataChanged compares
        // against.
        ApplyTheme();
        StartJwAutoRefresh();
        StartReminders();
        // Closing decides between hiding to the tray and a full exit; if subscribing throws, the
        // window closes normally.
        try { AppWindow.Closing += OnWindowClosing; } catch { /* pre-builds lack AppWindow */ }
        // Unsubscribes from AppState.DataChanged so the event no longer references this window. It
        // also stops the JW timer and disposes the theme watcher.
        Closed += (_, _) =>
        {
            AppState.DataChanged -= OnDataChanged;
            _jwTimer?.Stop();
            _themeWatch?.Dispose();
        };
    }

    /// <summary>
    /// The icons are created in code rather than markup so the fields can reach them for animation.
    /// </summary>
    private void CreateNavIcons()
    {
        _calendarIcon = NavIcon.Create(NavIconKind.Calendar);
        _documentIcon = NavIcon.Create(NavIconKind.Document);
        _personIcon = NavIcon.Create(NavIconKind.Person);
        _menuIcon = NavIcon.Create(NavIconKind.Menu);
        ScheduleItem.Icon = _calendarIcon;
        ExamItem.Icon = _documentIcon;
        MineItem.Icon = _personIcon;
        CollapseItem.Icon = _menuIcon;
    }

    // ---- navigation -------------------------------------------------------

    /// <summary>Navigate to a known page type (drill-in).</summary>
    public void NavigateTo(Type pageType) => NavigateTo(pageType, null);

    /// <summary>Navigate to a known page type with an optional parameter (e.g. a CourseDetailPage entry id).</summary>
    public void NavigateTo(Type pageType, object? parameter)
    {
        // Navigating to the page already shown with no parameter does nothing. With a parameter,
        // such as another detail entry id, it navigates again and stacks a second entry of the
        // same type.
        if (ContentFrame.CurrentSourcePageType == pageType && parameter is null)
        {
            return;
        }

        // Auto lets SlideInNewPage decide from the navigation: a root page slides up, any other
        // page pushes in from the right.
        _nextFrom = EnterFrom.Auto;
        ContentFrame.Navigate(pageType, parameter, Quiet());
    }

    /// <summary>Go back one entry in the content frame (mirrors the back button).</summary>
    public void GoBack() => OnBackClick(this, new RoutedEventArgs());

    // The frame transition is disabled; the sliding motion is drawn on the page itself.
    private static SuppressNavigationTransitionInfo Quiet() => new();

    // ---- window chrome ----------------------------------------------------

    private void SetWindowIcon()
    {
        // The icon is looked up under the app's base directory; if the file is missing, the window
        // keeps its default icon.
        var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (!File.Exists(icoPath))
        {
            return;
        }

        try { AppWindow.SetIcon(icoPath); } catch { /* AppWindow unavailable in old builds */ }
        // AppWindow.SetIcon may be ignored after the window has activated; force a WM_SETICON on the HWND.
        try
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            // The file is loaded at three sizes: 32 px for ICON_BIG, 16 px for ICON_SMALL and 24
            // px for ICON_SMALL2. A failed load returns zero, and that slot is skipped.
            _iconBig = LoadImage(IntPtr.Zero, icoPath, IMAGE_ICON, 32, 32, LR_LOADFROMFILE);
            _iconSmall = LoadImage(IntPtr.Zero, icoPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
            _iconSmall2 = LoadImage(IntPtr.Zero, icoPath, IMAGE_ICON, 24, 24, LR_LOADFROMFILE);
            if (_iconBig != IntPtr.Zero) SendMessage(hWnd, WM_SETICON, ICON_BIG, _iconBig);
            if (_iconSmall != IntPtr.Zero) SendMessage(hWnd, WM_SETICON, ICON_SMALL, _iconSmall);
            if (_iconSmall2 != IntPtr.Zero) SendMessage(hWnd, WM_SETICON, ICON_SMALL2, _iconSmall2);
        }
        catch { /* ignore icon failure */ }
    }

    private void ResizeAndCenter(int width, int height)
    {
        try
        {
            // Uses the work area of the display holding the window, falling back to the primary
            // display. Example: 1280x840 on a 1366x728 work area gives w=1280, h=688 (40 px
            // margin), x=X+43, y=Y+20.
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            var w = Math.Min(width, area.WorkArea.Width - 40);
            var h = Math.Min(height, area.WorkArea.Height - 40);
            var x = area.WorkArea.X + (area.WorkArea.Width - w) / 2;
            var y = area.WorkArea.Y + (area.WorkArea.Height - h) / 2;
            AppWindow.MoveAndResize(new RectInt32(x, y, w, h));
        }
        catch
        {
            // If querying the display or moving the window throws, it is only resized to the
            // requested size.
            AppWindow.Resize(new SizeInt32(width, height));
        }
    }

    // ---- theming ----------------------------------------------------------

    private void OnDataChanged()
    {
        // Runs on every data change; the signature check skips theme work for unrelated edits such
        // as timetable changes.
        var sig = ThemeSignature();
        if (sig == _themeSignature)
        {
            return;
        }

        ApplyTheme();
    }

    private string ThemeSignature()
    {
        var s = AppState.Data.Settings;
        // Includes _systemDark, so an OS switch changes the signature even when no setting
        // changed.
        return $"{s.Theme}|{s.BlurEnabled}|{s.Transparency}|{s.PureBlack}|{_systemDark}";
    }

    private void ApplyTheme()
    {
        var mode = AppState.Data.Settings.Theme;
        // Recorded before applying, so a DataChanged raised during the apply sees it as current.
        _themeSignature = ThemeSignature();
        // Any value other than "light" or "dark", including "system", maps to Default.
        Microsoft.UI.Xaml.ElementTheme elementTheme = mode switch
        {
            "light" => Microsoft.UI.Xaml.ElementTheme.Light,
            "dark" => Microsoft.UI.Xaml.ElementTheme.Dark,
            _ => Microsoft.UI.Xaml.ElementTheme.Default,
        };
        // Only assign when the theme actually changes - resetting RequestedTheme tears down and
        // rebuilds the whole visual tree (page fade + icon morph + flicker).
        if (RootGrid.RequestedTheme != elementTheme)
        {
            RootGrid.RequestedTheme = elementTheme;
        }
        AppTheme.Apply();
        ApplyBackdrop(mode);
        UpdateThemeRow(mode);
        UpdateCaptionColors(mode);
    }

    private void ApplyBackdrop(string mode)
    {
        // "system" resolves through the cached OS state; any other unknown value counts as light.
        var dark = mode == "dark" || (mode == "system" && _systemDark);
        // Pure black applies only when the resolved theme is dark.
        var pure = dark && AppState.Data.Settings.PureBlack;
        var transparency = Transparency.Normalize(AppState.Data.Settings.Transparency);
        var supported = AppState.Data.Settings.BlurEnabled && Transparency.Supported(transparency);
        // The signature ignores dark and pure, so switching those never recreates the backdrop;
        // only the background brush below changes.
        var signature = supported ? $"backdrop|{transparency}" : "solid";
        var changed = signature != _backdropSignature;

        // Solid fallback colours: opaque black for pure, a dark grey for dark, and a light grey
        // otherwise.
        var solid = new SolidColorBrush(pure ? Color.FromArgb(255, 0, 0, 0)
            : dark ? Color.FromArgb(255, 23, 26, 29) : Color.FromArgb(255, 237, 240, 243));

        // On a newly supported or changed transparency, a backdrop is created only if none exists
        // or its kind differs.
        if (supported && changed)
        {
            if (SystemBackdrop == null || _backdropKind != transparency)
            {
                SystemBackdrop = Transparency.Create(transparency);
            }
            _backdropKind = transparency;
            _backdropSignature = signature;
            // With pure black, an opaque black brush covers the backdrop.
            RootGrid.Background = pure ? solid : null;
            return;
        }

        // When the signature is unchanged, only the brush is refreshed; this covers light/dark and
        // pure-black switches. When unsupported, the solid brush shows, and the backdrop is
        // removed once on the change.
        RootGrid.Background = supported && !pure ? null : solid;
        if (changed)
        {
            SystemBackdrop = null;
            _backdropKind = "";
            _backdropSignature = signature;
        }
    }

    private void UpdateThemeRow(string mode)
    {
        // The labels and tooltips follow the same order as CycleTheme: system, then light, then
        // dark, then system again.
        ThemeItem.Content = mode switch { "light" => "浅色模式", "dark" => "深色模式", _ => "跟随系统" };
        ToolTipService.SetToolTip(ThemeItem, mode switch
        {
            "light" => "深色模式：浅色（点按切换为深色）",
            "dark" => "深色模式：深色（点按切换为跟随系统）",
            _ => "深色模式：跟随系统（点按切换为浅色）",
        });
        ThemeIcons.MoveTo(ThemeIcons.VisOf(ThemeModeOf(mode), _systemDark));
    }

    /// <summary>
    /// Returns 0 for "system" or any unknown value, 1 for "light" and 2 for "dark".
    /// </summary>
    private static int ThemeModeOf(string mode) => mode switch { "light" => 1, "dark" => 2, _ => 0 };

    private void OnSystemThemeChanged()
    {
        // The cached value is refreshed even under an explicit preference, so a later switch to
        // "system" uses the current OS state.
        _systemDark = SystemThemeWatcher.IsDark();
        // Only the "system" preference follows the OS; explicit light/dark is left untouched.
        if (AppState.Data.Settings.Theme == "system")
        {
            ApplyTheme();
        }
    }

    private void UpdateCaptionColors(string mode)
    {
        try
        {
            var dark = mode == "dark" || (mode == "system" && _systemDark);
            // Caption buttons get transparent backgrounds, a foreground that contrasts with the
            // theme, and translucent hover/press overlays. Any failure is ignored.
            var tb = AppWindow.TitleBar;
            tb.ButtonBackgroundColor = Colors.Transparent;
            tb.ButtonInactiveBackgroundColor = Colors.Transparent;
            tb.ButtonForegroundColor = dark ? Colors.White : Colors.Black;
            tb.ButtonInactiveForegroundColor = Colors.Gray;
            tb.ButtonHoverBackgroundColor = dark ? Color.FromArgb(30, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0);
            tb.ButtonPressedBackgroundColor = dark ? Color.FromArgb(55, 255, 255, 255) : Color.FromArgb(40, 0, 0, 0);
        }
        catch { }
    }

    private void CycleTheme()
    {
        // An unknown value gives IndexOf -1, and (−1+1)%3 = 0 selects "system". "dark" is index 2,
        // and (2+1)%3 = 0 wraps back to "system".
        string[] sequence = { "system", "light", "dark" };
        var index = Array.IndexOf(sequence, AppState.Data.Settings.Theme);
        AppState.Theme = sequence[(index + 1) % sequence.Length];
    }

    // ---- pane -------------------------------------------------------------

    private void TogglePane()
    {
        // The new pane state is saved immediately, so it survives a restart.
        Nav.IsPaneOpen = !Nav.IsPaneOpen;
        AppState.Data.Settings.SidebarOpen = Nav.IsPaneOpen;
        AppState.Save();
        UpdateCollapseItem();
        NavIcon.SetMenuState(_menuIcon!, Nav.IsPaneOpen, animate: true);
    }

    private void UpdateCollapseItem()
    {
        var label = Nav.IsPaneOpen ? "收起侧栏" : "展开侧栏";
        CollapseItem.Content = label;
        ToolTipService.SetToolTip(CollapseItem, label);
    }

    /// <summary>
    /// Keeps the label and menu icon in step however the pane opens.
    /// </summary>
    private void OnPaneOpened(NavigationView sender, object args)
    {
        UpdateCollapseItem();
        NavIcon.SetMenuState(_menuIcon!, sender.IsPaneOpen, animate: true);
    }

    /// <summary>
    /// Same as OnPaneOpened, for closing.
    /// </summary>
    private void OnPaneClosed(NavigationView sender, object args)
    {
        UpdateCollapseItem();
        NavIcon.SetMenuState(_menuIcon!, sender.IsPaneOpen, animate: true);
    }

    // ---- navigation -------------------------------------------------------

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Frame history is used first. This GoBack still passes through OnContentNavigating, which
        // fades the page out before the real back.
        if (ContentFrame.CanGoBack)
        {
            _nextFrom = EnterFrom.Back;
            ContentFrame.GoBack();
            return;
        }

        // With no history on a non-Schedule root, back switches to the Schedule tab; on Schedule
        // it does nothing.
        if (ContentFrame.CurrentSourcePageType != typeof(SchedulePage))
        {
            Nav.SelectedItem = ScheduleItem;
            Navigate("schedule", EnterFrom.Back);
        }
    }

    private void OnNavItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // The theme and collapse items are actions, not pages, so they return before any
        // navigation.
        var tag = (args.InvokedItemContainer as NavigationViewItem)?.Tag as string;
        if (tag == "theme")
        {
            CycleTheme();
            return;
        }
        if (tag == "collapse")
        {
            TogglePane();
            return;
        }

        // Animate the invoked item's icon each time it is invoked, running alongside the page slide.
        switch (tag)
        {
            case "schedule":
                NavIcon.Play(_calendarIcon, NavIconKind.Calendar);
                break;
            case "exam":
                NavIcon.Play(_documentIcon, NavIconKind.Document);
                break;
            case "mine":
                NavIcon.Play(_personIcon, NavIconKind.Person);
                break;
        }

        // A null or unknown tag falls through to SchedulePage in Navigate.
        Navigate(tag, EnterFrom.Tab);
    }

    private void Navigate(string tag, EnterFrom from = EnterFrom.Tab)
    {
        // "settings" also maps to MinePage.
        var pageType = tag switch
        {
            "exam" => typeof(ExamPage),
            "mine" or "settings" => typeof(MinePage),
            _ => typeof(SchedulePage),
        };

        // Invoking the current tab does nothing. From a drill-in page such as CourseDetailPage,
        // invoking Mine differs in type, so it lands on a fresh Mine root.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            _nextFrom = from;
            ContentFrame.Navigate(pageType, null, Quiet());
            // Tab switching doesn't build a cross-tab history; drill-in pages stack on top of their root.
            ContentFrame.BackStack.Clear();
        }
    }

    /// <summary>
    /// Pages that a tab switch, rather than a drill-in, leads to; an Auto navigation to one of
    /// these slides up.
    /// </summary>
    private static bool IsRootPage(Type type) =>
        type == typeof(SchedulePage) || type == typeof(ExamPage) || type == typeof(MinePage);

    private void OnContentNavigated(object sender, NavigationEventArgs e)
    {
        // Crumbs are built immediately and again through the dispatcher queue once the navigation
        // has committed.
        RebuildCrumbs();
        SlideInNewPage(e);

        // Re-evaluate the crumbs once the navigation has committed.
        DispatcherQueue.TryEnqueue(RebuildCrumbs);
    }

    /// <summary>Picks a direction for the new page - tab switch slides up, drill-in pushes left, back returns.</summary>
    private void SlideInNewPage(NavigationEventArgs e)
    {
        if (ContentFrame.Content is not UIElement page)
        {
            return;
        }

        // The direction is consumed here, so a later navigation that sets nothing gets Auto.
        var from = _nextFrom;
        _nextFrom = EnterFrom.Auto;

        // Shows the page at rest by clearing any transform or fade left on the element.
        if (_skipEnter)
        {
            page.Opacity = 1;
            page.RenderTransform = new CompositeTransform();
            return;
        }

        // A tab slides up from 28 px below over 220 ms. An explicit Back or any frame back comes
        // from 28 px to the left over 300 ms. An Auto navigation to a root slides up like a tab.
        // Any other drill-in comes from 28 px to the right over 300 ms.
        var (fx, fy, ms) = from switch
        {
            EnterFrom.Tab => (0d, Slide, TabMs),
            EnterFrom.Back => (-Slide, 0d, EnterMs),
            _ when e.NavigationMode == NavigationMode.Back => (-Slide, 0d, EnterMs),
            _ when IsRootPage(e.SourcePageType) => (0d, Slide, TabMs),
            _ => (Slide, 0d, EnterMs),
        };

        SlideIn(page, fx, fy, ms);
    }

    private static void SlideIn(UIElement target, double fromX, double fromY, double ms)
    {
        // FadeOut leaves its element collapsed, so entry makes it visible again. The page starts
        // at 0.45 opacity and eases to full.
        target.Visibility = Visibility.Visible;
        target.RenderTransform = new CompositeTransform { TranslateX = fromX, TranslateY = fromY };
        target.Opacity = 0.45;

        var sb = new Storyboard();
        sb.Children.Add(To(target, "(UIElement.RenderTransform).(CompositeTransform.TranslateX)", 0, ms));
        sb.Children.Add(To(target, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)", 0, ms));
        sb.Children.Add(To(target, "Opacity", 1, ms));
        sb.Begin();
    }

    /// <summary>Slide and fade the current page out before a back navigation, then perform it.</summary>
    private void OnContentNavigating(object sender, NavigatingCancelEventArgs e)
    {
        // Only back navigations are intercepted. Crumb jumps and navigations during a running fade
        // go straight through.
        if (e.NavigationMode != NavigationMode.Back || _jumping || _leaving)
        {
            return;
        }

        // The back navigation issued after the fade-out passes straight through.
        if (_allowBack)
        {
            _allowBack = false;
            return;
        }

        if (ContentFrame.Content is not UIElement page)
        {
            return;
        }

        // The first back is cancelled, and the real GoBack happens in the fade's completion
        // callback.
        _leaving = true;
        e.Cancel = true;
        FadeOut(page, Slide, ExitMs, () =>
        {
            _leaving = false;
            _allowBack = true;
            // Re-check: the back stack may have been cleared during the animation.
            if (!ContentFrame.CanGoBack)
            {
                _allowBack = false;
                return;
            }
            // Back direction makes the returning page slide in from the left.
            _nextFrom = EnterFrom.Back;
            ContentFrame.GoBack();
        });
    }

    private static void FadeOut(UIElement target, double toX, double ms, Action done)
    {
        // Adds a transform only when none is set, so the TranslateX path has a target.
        target.RenderTransform ??= new CompositeTransform();
        var sb = new Storyboard();
        // Slides toward the right by Slide while fading to zero; the element is collapsed before
        // the callback runs.
        sb.Children.Add(To(target, "(UIElement.RenderTransform).(CompositeTransform.TranslateX)", toX, ms));
        sb.Children.Add(To(target, "Opacity", 0, ms));
        sb.Completed += (_, _) =>
        {
            target.Visibility = Visibility.Collapsed;
            done();
        };
        sb.Begin();
    }

    private static DoubleAnimation To(UIElement target, string path, double to, double ms)
    {
        // Only To is set, so each animation starts from the property's current value and eases
        // out.
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, path);
        return anim;
    }

    // ---- crumbs -----------------------------------------------------------

    private void RebuildCrumbs()
    {
        // Crumbs come from the page if it implements ICrumbProvider; with fewer than two, the bar
        // is hidden.
        CrumbBar.Children.Clear();
        var crumbs = (ContentFrame.Content as ICrumbProvider)?.Crumbs();
        if (crumbs is null || crumbs.Count <= 1)
        {
            CrumbBar.Visibility = Visibility.Collapsed;
            return;
        }

        CrumbBar.Visibility = Visibility.Visible;

        for (var i = 0; i < crumbs.Count; i++)
        {
            // Distance from the last crumb. For three crumbs the tags are 2, 1 and 0. The last
            // crumb is the current page, so it gets full opacity and is not clickable; earlier
            // crumbs are at half opacity.
            var fromEnd = crumbs.Count - 1 - i;
            if (i > 0)
            {
                CrumbBar.Children.Add(new TextBlock
                {
                    Text = "›",
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 17,
                    Margin = new Thickness(6, 0, 6, 0),
                    Opacity = 0.4,
                });
            }

            var button = new Button
            {
                Content = crumbs[i],
                Tag = fromEnd,
                Padding = new Thickness(2, 0, 2, 2),
                MinWidth = 0,
                MinHeight = 0,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                FontSize = 22,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                IsHitTestVisible = fromEnd > 0,
                Opacity = fromEnd == 0 ? 1 : 0.5,
            };
            button.Click += OnCrumbClick;
            CrumbBar.Children.Add(button);
        }
    }

    private void OnCrumbClick(object sender, RoutedEventArgs e)
    {
        // A distance of 1 is a single GoBack through the exit fade. Larger jumps set _jumping so
        // each step skips the fade, and the loop stops early if history runs out. Steps after the
        // first still slide from the left because their mode is Back.
        if (sender is not Button { Tag: int fromEnd } || fromEnd <= 0)
        {
            return;
        }

        _nextFrom = EnterFrom.Back;
        if (fromEnd == 1)
        {
            ContentFrame.GoBack();
            return;
        }

        _jumping = true;
        for (var i = 0; i < fromEnd && ContentFrame.CanGoBack; i++)
        {
            ContentFrame.GoBack();
        }

        _jumping = false;
    }

    /// <summary>
    /// Fixed hierarchy, ordered from the root inward. Pages not listed here, including the roots,
    /// have no ancestors.
    /// </summary>
    private static Type[] AncestorsOf(Type page)
    {
        if (page == typeof(CourseDetailPage))
        {
            return new[] { typeof(MinePage), typeof(CourseManagePage), typeof(CourseListPage) };
        }

        if (page == typeof(SemesterPage) || page == typeof(SlotsPage) ||
            page == typeof(CourseListPage) || page == typeof(ComingSoonPage) ||
            page == typeof(SwapPage) || page == typeof(HolidayPage) || page == typeof(JwImportPage))
        {
            return new[] { typeof(MinePage), typeof(CourseManagePage) };
        }

        if (page == typeof(CourseManagePage) || page == typeof(AppearancePage) ||
            page == typeof(SettingsHubPage) || page == typeof(HelpPage))
        {
            return new[] { typeof(MinePage) };
        }

        if (page == typeof(AboutPage) || page == typeof(NotificationPage) ||
            page == typeof(StartupPage) || page == typeof(DeveloperPage))
        {
            return new[] { typeof(MinePage), typeof(SettingsHubPage) };
        }

        return Array.Empty<Type>();
    }

    // ---- background services ----------------------------------------------

    private void StartReminders()
    {
        // The scheduler is created before the tray. If the tray cannot be added, the scheduler is
        // disposed and App.Tray stays null, so closing the window exits the app.
        App.Scheduler = new ReminderScheduler(DispatcherQueue);
        App.Scheduler.RestoreRequested = RestoreFromBackground;

        var tray = new TrayIcon(RestoreFromBackground, ExitApp);
        if (!tray.Added)
        {
            App.Scheduler.Dispose();
            App.Scheduler = null;
            return;
        }

        App.Tray = tray;
        App.Scheduler.AttachTray(tray);
    }

    /// <summary>Bring the window back forward, for every gesture that restores a backgrounded app - the tray's left-click
    /// and a notification body. Dispatched onto the UI thread.</summary>
    public void RestoreFromBackground() => DispatcherQueue.TryEnqueue(BringToFront);

    private void BringToFront()
    {
        try
        {
            // A minimised window is restored before it is shown and brought forward.
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            {
                presenter.Restore();
            }
            AppWindow.Show();
            WindowActivator.BringToFront(this);
        }
        catch { }
    }

    /// <summary>Bring the window forward and open Mine → Settings → Notifications - the destination behind the tray's and a
    /// notification's "manage desktop widgets" entry.</summary>
    public void OpenWidgetSettings()
    {
        // All steps run on the UI thread.
        DispatcherQueue.TryEnqueue(() =>
        {
            BringToFront();
            // Stacked rather than a bare swap, so the back chevron leads to the settings hub instead of
            // dead-ending on the directly focused leaf page.
            Nav.SelectedItem = MineItem;
            // Suppresses entry animation for the intermediate pages; the finally clears the flag
            // even if a navigation throws.
            _skipEnter = true;
            try
            {
                ContentFrame.Navigate(typeof(MinePage), null, Quiet());
                // Clearing after Mine leaves the stack Mine → SettingsHub → Notification, which
                // matches AncestorsOf for NotificationPage.
                ContentFrame.BackStack.Clear();
                ContentFrame.Navigate(typeof(SettingsHubPage), null, Quiet());
                ContentFrame.Navigate(typeof(NotificationPage), null, Quiet());
            }
            finally
            {
                _skipEnter = false;
            }
            // Rebuilt here so the crumbs reflect the final stacked page.
            RebuildCrumbs();

            // Jump to the desktop widget section once the page has laid out.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (ContentFrame.Content is NotificationPage page)
                {
                    page.ScrollToWidgetSection();
                }
            });
        });
    }

    /// <summary>Quit for real - the tray menu's Exit. A plain Close() would, with "close to tray" enabled, just hide the
    /// window again (OnWindowClosing), so tear the tray/scheduler down first; the explicit flag lets the Closing pass through even if the tray
    /// couldn't be added.</summary>
    public void ExitApp()
    {
        // Repeated calls, from the tray and again from Closing, are ignored.
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The scheduler and tray are torn down before Close, which OnWindowClosing lets
            // through because _exiting is set.
            App.Scheduler?.Dispose();
            App.Scheduler = null;
            App.Tray?.Dispose();
            App.Tray = null;

            // Close() first: on the early single-instance path the window was never activated, and an Application.Exit() issued that
            // soon after start tears the process down without running Close() at all.
            Close();
            Application.Current.Exit();
        });
    }

    private void OnWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // This close comes from ExitApp, so it is allowed.
        if (_exiting)
        {
            args.Cancel = false;
            return;
        }
        // No tray icon, or the user turned off close-to-tray - closing ends the app.
        if (App.Tray is null || !AppState.Data.Settings.CloseToTray)
        {
            args.Cancel = true;
            ExitApp();
            return;
        }
        // Close-to-tray: the window is hidden and the app keeps running.
        args.Cancel = true;
        sender.Hide();
    }

    // ---- JW auto refresh --------------------------------------------------

    private void StartJwAutoRefresh()
    {
        // The launch check is queued so it runs after the constructor finishes; daily checks run
        // once a minute from then on.
        DispatcherQueue.TryEnqueue(async () => await CheckLaunchRefreshAsync());
        _jwTimer = DispatcherQueue.CreateTimer();
        _jwTimer.Interval = TimeSpan.FromMinutes(1);
        _jwTimer.Tick += async (_, _) => await CheckDailyRefreshAsync();
        _jwTimer.Start();
    }

    private async Task CheckLaunchRefreshAsync()
    {
        var jw = AppState.Data.Jw;
        if (!jw.Active || jw.AutoMode != "launch")
        {
            return;
        }

        // The launch refresh is skipped when the last sync is newer than LaunchMinGap.
        if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - jw.LastSyncMs < (long)JwSync.LaunchMinGap.TotalMilliseconds)
        {
            return;
        }

        await RunAutoRefreshAsync();
    }

    private async Task CheckDailyRefreshAsync()
    {
        var jw = AppState.Data.Jw;
        // AutoTime is parsed as a time of day, so "07:30" gives 7 h 30 min. A value that does not
        // parse disables the daily refresh.
        if (!jw.Active || jw.AutoMode != "daily"
            || !TimeSpan.TryParse(jw.AutoTime, out var at))
        {
            return;
        }

        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);
        // With 07:30 set, a tick at 07:29 returns, and the first tick at or after 07:30 proceeds.
        // After an attempt, the rest of the day returns.
        if (now < now.Date + at || _dailyAttemptDate == today)
        {
            return;
        }

        // A sync already done after today's scheduled time, whether at launch or by hand, makes
        // the daily run unnecessary.
        if (jw.LastSyncMs >= new DateTimeOffset(now.Date + at).ToUnixTimeMilliseconds())
        {
            return;
        }

        // Recorded before awaiting, so a failed or slow sync is not retried on later ticks the
        // same day.
        _dailyAttemptDate = today;
        await RunAutoRefreshAsync();
    }

    private async Task RunAutoRefreshAsync()
    {
        if (_autoRefreshing)
        {
            return;
        }

        _autoRefreshing = true;
        try
        {
            // The third result is ignored. A failure message is stored in LastError, and the data
            // is saved whether or not the sync succeeded.
            var (ok, message, _) = await JwSync.RunAsync(AppState.Data);
            if (!ok)
            {
                AppState.Data.Jw.LastError = message;
            }

            AppState.Save();
        }
        finally
        {
            // Cleared in finally, so an exception from the sync does not block later refreshes.
            _autoRefreshing = false;
        }
    }

    // ---- start page resolution --------------------------------------------

    private static (Type Page, bool Root) ResolveStartPage()
    {
        // The flag name matches case-insensitively, but the page values are compared
        // case-sensitively. A missing or unknown value gives Schedule as a non-root start.
        var page = GetArgument("--page");
        switch (page)
        {
            case "mine": return (typeof(MinePage), true);
            case "course-manage": return (typeof(CourseManagePage), true);
            case "semester": return (typeof(SemesterPage), true);
            case "slots": return (typeof(SlotsPage), true);
            case "courses": return (typeof(CourseListPage), true);
            case "swap": return (typeof(SwapPage), true);
            case "holiday": return (typeof(HolidayPage), true);
            case "jw": return (typeof(JwImportPage), true);
            case "appearance": return (typeof(AppearancePage), true);
            case "settings": return (typeof(SettingsHubPage), true);
            case "notification": return (typeof(NotificationPage), true);
            case "startup": return (typeof(StartupPage), true);
            case "about": return (typeof(AboutPage), true);
            case "developer": return (typeof(DeveloperPage), true);
            case "help": return (typeof(HelpPage), true);
            default: return (typeof(SchedulePage), false);
        }
    }

    private static string? GetArgument(string name)
    {
        var args = Environment.GetCommandLineArgs();
        // The loop stops one short of the end because a flag in the last position has no value;
        // the first match wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>Which side a new page slides in from.</summary>
    private enum EnterFrom { Auto, Tab, Back }
}
