/*
 * Runs the first-start setup wizard. Seven step panels share one root grid, and `_step` decides
 * which panel is visible, which dot is highlighted and whether the primary button is enabled.
 * Every edit goes straight into `AppState.Data` and is saved at once. The import step branches
 * four ways: a Markdown file import, a backup import that ends the wizard, manual entry, or an
 * inline JW page that swaps out the step stack and watches `AppState.DataChanged` for a finished
 * sync. `Finish` marks onboarding done, opens the main window and closes this one.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Dialogs;
using UniversitySchedule.Win.Pages;
using UniversitySchedule.Win.Platform;
using System.Drawing;
using System.Runtime.InteropServices;
using Windows.Storage.Pickers;

namespace UniversitySchedule.Win
{
    public sealed partial class OnboardingWindow : Window
    {
        /// <summary>
        /// True while the inline JW page replaces the step stack; `ShowStep` and the back button
        /// check it so they leave that mode first.
        /// </summary>
        private bool _jwMode = false;
        /// <summary>
        /// `LastSyncMs` captured when the JW page opens; only a sync stamped later than this counts
        /// as an import.
        /// </summary>
        private long _jwSyncMark = 0;
        /// <summary>
        /// Re-entrancy guard, so a nested `DataChanged` raised during `OnJwDataChanged`'s own save
        /// or refresh does not run the handler body again.
        /// </summary>
        private bool _handlingJwSync = false;

        /// <summary>
        /// Step indices, in the same order as `StepElement` and the dots; `PageCount` is the number
        /// of dots that `BuildDots` creates.
        /// </summary>
        private const int PageWelcome = 0;
        private const int PageImport = 1;
        private const int PageInfo = 2;
        private const int PageSlots = 3;
        private const int PageCourses = 4;
        private const int PageNotify = 5;
        private const int PageDone = 6;
        private const int PageCount = 7;

        private int _step;
        /// <summary>
        /// Set by the file import and also by a JW sync; `OnManualClick` reads it to decide whether
        /// imported courses must be cleared.
        /// </summary>
        private bool _importedViaFile;
        private bool _importedViaJw;
        /// <summary>
        /// Gates the primary button on the import step until some route has been picked.
        /// </summary>
        private bool _routeChosen;
        /// <summary>
        /// Suppresses `OnDatePartChanged` while code sets the combo selections, so programmatic
        /// changes don't trigger rebuilds.
        /// </summary>
        private bool _dateLoading;
        /// <summary>
        /// Year of index 0 in `YearBox`; all year-index arithmetic is relative to it.
        /// </summary>
        private int _firstYear;

        /// <summary>
        /// Win32 calls used only by `ResizeAndCenter` to read the primary screen size in pixels and
        /// to move the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// These flags keep the window's z-order and activation state unchanged while it is moved
        /// and sized.
        /// </summary>
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        public OnboardingWindow() : this(PageWelcome)
        {
        }

        /// <summary>
        /// `startStep` lets a caller open the wizard at a later step; `ShowStep` clamps it into
        /// 0..6.
        /// </summary>
        public OnboardingWindow(int startStep)
        {
            InitializeComponent();
            NotifyPage.Embedded = true;
            // Custom title bar: reserve top strip for the titlebar area
            this.ExtendsContentIntoTitleBar = true;
            this.SetTitleBar(TopBar);
            this.Title = "大学课程表";

            // The root grid must follow the saved theme explicitly; it inherits
            // down to every step.
            RootGrid.RequestedTheme = AppState.ElementThemeFor(AppState.Data.Settings.Theme);

            // Center once the root is loaded, when the XamlRoot and its
            // rasterization scale are available.
            RootGrid.Loaded += OnRootLoaded;
            // Order matters here: the dots must exist before `ShowStep` calls `UpdateDots`, and
            // the date boxes must be filled before `FillFromExistingData` calls `SetStartDate`,
            // which relies on `_firstYear` and the year items.
            BuildDots();
            InitDateBoxes();
            FillFromExistingData();
            UpdateImportTiles();
            ShowStep(startStep, back: false);

            // Detach from the app-wide `DataChanged` event so it no longer calls into this closed
            // window, and clear the app's onboarding registration.
            Closed += (_, _) =>
            {
                AppState.DataChanged -= OnJwDataChanged;
                App.RegisterOnboarding(null);
            };
        }

        /// <summary>
        /// Unsubscribes first so the sizing runs only once per window. It resizes immediately, then
        /// once more 350 ms later on a non-repeating dispatcher timer.
        /// </summary>
        private void OnRootLoaded(object sender, RoutedEventArgs e)
        {
            RootGrid.Loaded -= OnRootLoaded;

            ResizeAndCenter(940, 700);

            var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(350);
            timer.IsRepeating = false;
            timer.Tick += (_, _) =>
            {
                ResizeAndCenter(940, 700);
            };
            timer.Start();
        }

        /// <summary>
        /// Reads `AppState.Data` on each access, so a replaced data object is picked up.
        /// </summary>
        private AppData Data => AppState.Data;

        /// <summary>
        /// Copies saved config into the inputs. A `TotalWeeks` of 0 or less leaves the box empty,
        /// which keeps Next disabled on the info step. An unparsable start date falls back to
        /// today. The two refresh calls also update the primary button.
        /// </summary>
        private void FillFromExistingData()
        {
            var c = Data.Config;
            WeeksBox.Text = c.TotalWeeks > 0 ? c.TotalWeeks.ToString() : "";
            SchoolBox.Text = c.School;
            SetStartDate(WeekMath.TryParseDate(c.StartDate, out var d) ? d : DateOnly.FromDateTime(DateTime.Today));
            RefreshSlots();
            RefreshCourses();
        }

        // ---------- step 1 date picker (dropdown calendar) ----------

        private void InitDateBoxes()
        {
            // Twelve years, starting five years back; for example, in 2025 the list runs
            // 2020..2031 and index 5 is the current year.
            _firstYear = DateTime.Today.Year - 5;
            for (var y = _firstYear; y < _firstYear + 12; y++) YearBox.Items.Add($"{y}年");
            for (var m = 1; m <= 12; m++) MonthBox.Items.Add($"{m}月");
            _dateLoading = true;
            YearBox.SelectedIndex = 5;
            MonthBox.SelectedIndex = DateTime.Today.Month - 1;
            _dateLoading = false;
            // Called after the flag is cleared; because `DayBox` is still empty, the kept day is
            // 1.
            RebuildDays();
        }

        /// <summary>
        /// Refills `DayBox` for the chosen month's length and keeps the selected day, clamped to
        /// fit. Example: day 31 selected, then February 2024 chosen gives keep = clamp(31, 1, 29) =
        /// 29, so index 28. When entered with `_dateLoading` set, keep is 1. A month index of -1
        /// clamps to month 1.
        /// </summary>
        private void RebuildDays()
        {
            var year = PickedYear();
            var month = Math.Clamp(MonthBox.SelectedIndex + 1, 1, 12);
            var daysInMonth = DateTime.DaysInMonth(year, month);
            var keep = _dateLoading ? 1 : Math.Clamp(DayBox.SelectedIndex + 1, 1, daysInMonth);
            _dateLoading = true; // rebuilding day items fires nothing needed
            DayBox.Items.Clear();
            for (var d = 1; d <= daysInMonth; d++) DayBox.Items.Add($"{d}日");
            DayBox.SelectedIndex = Math.Clamp(keep - 1, 0, daysInMonth - 1);
            _dateLoading = false;
        }

        /// <summary>
        /// A negative index (no selection) maps to `_firstYear`.
        /// </summary>
        private int PickedYear() => _firstYear + Math.Max(0, YearBox.SelectedIndex);

        /// <summary>
        /// Sets year and month, rebuilds the days for that month, then picks the day, because the
        /// day list depends on the month. A year outside the twelve-year range snaps to the nearest
        /// end; for example, 2010 becomes index 0.
        /// </summary>
        private void SetStartDate(DateOnly date)
        {
            _dateLoading = true;
            YearBox.SelectedIndex = Math.Clamp(date.Year - _firstYear, 0, YearBox.Items.Count - 1);
            MonthBox.SelectedIndex = date.Month - 1;
            _dateLoading = false;
            RebuildDays();
            _dateLoading = true;
            DayBox.SelectedIndex = Math.Clamp(date.Day - 1, 0, DayBox.Items.Count - 1);
            _dateLoading = false;
        }

        /// <summary>
        /// Clamps the day to the month's length, so a combination like February 30 can never reach
        /// the `DateOnly` constructor.
        /// </summary>
        private DateOnly PickedStartDate()
        {
            var year = PickedYear();
            var month = Math.Clamp(MonthBox.SelectedIndex + 1, 1, 12);
            var daysInMonth = DateTime.DaysInMonth(year, month);
            var day = Math.Clamp(DayBox.SelectedIndex + 1, 1, daysInMonth);
            return new DateOnly(year, month, day);
        }

        /// <summary>
        /// Ignores programmatic changes and events raised before the day list has items. Otherwise
        /// it rebuilds the days, because the month length may have changed.
        /// </summary>
        private void OnDatePartChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_dateLoading || DayBox.Items.Count == 0) return;
            RebuildDays();
            UpdatePrimaryState();
        }

        /// <summary>
        /// Maps a step index to its panel; any unmatched value, `PageDone` included, yields
        /// `StepDone`.
        /// </summary>
        private FrameworkElement StepElement(int step) => step switch
        {
            PageWelcome => StepWelcome,
            PageImport => StepImport,
            PageInfo => StepInfo,
            PageSlots => StepSlots,
            PageCourses => StepCourses,
            PageNotify => StepNotify,
            _ => StepDone,
        };

        /// <summary>
        /// Clamps the target, so `ShowStep(7)` lands on `PageDone`. JW mode is left silently, so
        /// `LeaveJwMode` doesn't call back into `ShowStep`.
        /// </summary>
        private void ShowStep(int step, bool back = false)
        {
            var previous = _step;
            _step = Math.Clamp(step, PageWelcome, PageDone);

            // If JW-import inline page is active, return to normal step view.
            if (_jwMode) LeaveJwMode(silent: true);

            var target = StepElement(_step);
            foreach (var element in new FrameworkElement[]
                { StepWelcome, StepImport, StepInfo, StepSlots, StepCourses, StepNotify, StepDone })
            {
                element.Visibility = ReferenceEquals(element, target)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            BackButton.Visibility = _step > PageWelcome ? Visibility.Visible : Visibility.Collapsed;
            PrimaryButton.Content = _step == PageDone ? "开始使用" : "下一步";

            UpdateDots();
            UpdatePrimaryState();

            // Rebind the lists on entry, so data changed by an import appears and the Next state
            // follows it.
            if (_step == PageSlots) RefreshSlots();
            if (_step == PageCourses) RefreshCourses();

            // Slides in only on a real step change: from the left (-26) when going back, from the
            // right (+26) when going forward. The logo below replays every time the welcome step
            // is shown.
            if (previous != _step)
            {
                AnimateIn(target, back ? -26 : 26);
            }
            if (_step == PageWelcome) AnimateLogo();
        }

        /// <summary>
        /// Reuses an existing `CompositeTransform` or replaces any other transform. Opacity and
        /// offset are set before the storyboard starts, so no frame shows the panel at its final
        /// position. The fade takes 200 ms and the slide 280 ms.
        /// </summary>
        private static void AnimateIn(FrameworkElement el, double fromX)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var transform = el.RenderTransform as CompositeTransform;
            if (transform is null)
            {
                transform = new CompositeTransform();
                el.RenderTransform = transform;
            }
            el.Opacity = 0;
            transform.TranslateX = fromX;

            var opacity = new DoubleAnimation
            {
                From = 0, To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                EasingFunction = ease
            };
            Storyboard.SetTarget(opacity, el);
            Storyboard.SetTargetProperty(opacity, "Opacity");

            var slide = new DoubleAnimation
            {
                From = fromX, To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(280)),
                EasingFunction = ease
            };
            Storyboard.SetTarget(slide, transform);
            Storyboard.SetTargetProperty(slide, "TranslateX");

            var sb = new Storyboard();
            sb.Children.Add(opacity);
            sb.Children.Add(slide);
            sb.Begin();
        }

        /// <summary>
        /// After a 40 ms delay, fades the logo in over 220 ms and scales it from 0.9 to 1 over 420
        /// ms. `BackEase` with amplitude 0.35 makes a small overshoot before it settles.
        /// </summary>
        private void AnimateLogo()
        {
            // Subtle entrance: fade in while scaling up slightly.
            var transform = WelcomeLogo.RenderTransform as ScaleTransform;
            if (transform is null)
            {
                transform = new ScaleTransform();
                WelcomeLogo.RenderTransform = transform;
            }
            // Centre origin so the scale grows from the middle, not the top-left corner.
            WelcomeLogo.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

            var sb = new Storyboard();
            // Hidden first so the logo stays invisible during the 40 ms `BeginTime` delay.
            WelcomeLogo.Opacity = 0;
            var fade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(220)),
                BeginTime = TimeSpan.FromMilliseconds(40),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(fade, WelcomeLogo);
            Storyboard.SetTargetProperty(fade, "Opacity");
            var ease = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut };
            var sx = new DoubleAnimation
            {
                From = 0.9,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                BeginTime = TimeSpan.FromMilliseconds(40),
                EasingFunction = ease
            };
            Storyboard.SetTarget(sx, transform);
            Storyboard.SetTargetProperty(sx, "ScaleX");

            var sy = new DoubleAnimation
            {
                From = 0.9,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                BeginTime = TimeSpan.FromMilliseconds(40),
                EasingFunction = ease
            };
            Storyboard.SetTarget(sy, transform);
            Storyboard.SetTargetProperty(sy, "ScaleY");

            sb.Children.Add(fade);
            sb.Children.Add(sx);
            sb.Children.Add(sy);
            sb.Begin();
        }

        /// <summary>
        /// One 7×7 dot per step, all in the idle colour; `UpdateDots` then colours the current one.
        /// </summary>
        private void BuildDots()
        {
            DotsPanel.Children.Clear();
            for (var i = 0; i < PageCount; i++)
            {
                DotsPanel.Children.Add(new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = new SolidColorBrush(IdleDotColor)
                });
            }
        }

        /// <summary>
        /// Theme brushes are XAML StaticResources, so an x:Bind onto
        /// <c>brush.Color</c> would evaluate only once and leave the dot stuck on
        /// whatever theme was active at construction. Pull the colour per update.
        /// </summary>
        private static Windows.UI.Color AccentDotColor
            => ((SolidColorBrush)Application.Current.Resources["AccentBrush"]).Color;

        private static Windows.UI.Color IdleDotColor
            => ((SolidColorBrush)Application.Current.Resources["DividerBrush"]).Color;

        /// <summary>
        /// Gives each dot its own 200 ms storyboard that animates its brush to the accent colour
        /// for the current step and to the idle colour for every other. A `Fill` that isn't a
        /// `SolidColorBrush` is replaced so there is a brush to animate.
        /// </summary>
        private void UpdateDots()
        {
            for (var i = 0; i < DotsPanel.Children.Count; i++)
            {
                if (DotsPanel.Children[i] is not Ellipse dot) continue;
                if (dot.Fill is not SolidColorBrush brush)
                {
                    brush = new SolidColorBrush(IdleDotColor);
                    dot.Fill = brush;
                }
                var anim = new ColorAnimation
                {
                    To = i == _step ? AccentDotColor : IdleDotColor,
                    Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                Storyboard.SetTarget(anim, brush);
                Storyboard.SetTargetProperty(anim, "Color");
                var sb = new Storyboard();
                sb.Children.Add(anim);
                sb.Begin();
            }
        }

        /// <summary>
        /// Import needs a chosen route, Info needs non-blank weeks and school text, and Slots and
        /// Courses need at least one item; all other steps are always enabled. The weeks text is
        /// not checked as a number here; `CommitSemester` handles bad input.
        /// </summary>
        private void UpdatePrimaryState()
        {
            var canGo = _step switch
            {
                PageImport => _routeChosen,
                PageInfo => WeeksBox.Text.Trim().Length > 0 && SchoolBox.Text.Trim().Length > 0,
                PageSlots => Data.Slots.Count > 0,
                PageCourses => Data.Courses.Count > 0,
                _ => true
            };
            PrimaryButton.IsEnabled = canGo;
            InfoHint.Visibility = _step == PageInfo && !canGo ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnInfoTextChanged(object sender, TextChangedEventArgs e) => UpdatePrimaryState();

        private void OnPrimaryClick(object sender, RoutedEventArgs e)
        {
            if (_step == PageDone) { Finish(); return; }
            // Saves the typed semester values before moving past the info step, so they reach the
            // config.
            if (_step == PageInfo) CommitSemester();
            ShowStep(_step + 1, back: false);
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // In JW mode, Back returns to the import step instead of the previous step.
            if (_jwMode) { LeaveJwMode(silent: false); return; }
            if (_step > PageWelcome) ShowStep(_step - 1, back: true);
        }

        /// <summary>
        /// Skip on the import step jumps straight to Done, past the info, slots, courses and notify
        /// steps. Skip on the info step still commits the typed values.
        /// </summary>
        private void OnSkipClick(object sender, RoutedEventArgs e)
        {
            if (_step == PageImport) { ShowStep(PageDone, back: false); return; }
            if (_step == PageInfo) CommitSemester();
            ShowStep(_step + 1, back: false);
        }

        /// <summary>
        /// A desktop WinUI window must hand its handle to the picker before it opens; a cancelled
        /// pick returns quietly. Config, slots and courses are replaced, but exams only when the
        /// file has an exams section, so existing exams otherwise stay. Any exception is shown with
        /// its message.
        /// </summary>
        private async void OnImportFileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
                picker.FileTypeFilter.Add(".md");
                picker.FileTypeFilter.Add(".txt");
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                var file = await picker.PickSingleFileAsync();
                if (file is null) return;
                var text = await Windows.Storage.FileIO.ReadTextAsync(file);
                var result = MarkdownCodec.Import(text);
                Data.Config = result.Data.Config;
                Data.Slots = result.Data.Slots;
                Data.Courses = result.Data.Courses;
                if (result.HasExamsSection) Data.Exams = result.Data.Exams;
                AppState.Save();
                _importedViaJw = false;
                _importedViaFile = true;
                _routeChosen = true;
                UpdateImportTiles();
                FillFromExistingData();
                ShowStep(PageInfo, back: false);
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("导入失败", ex.Message);
            }
        }

        /// <summary>
        /// A successful backup import finishes onboarding at once, skipping every remaining step.
        /// </summary>
        private async void OnImportConfigClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((await UsBackupService.ImportAsync(this, Content.XamlRoot, RootGrid.ActualTheme)).ok)
                    Finish();
            }
            catch (Exception ex)
            {
                await ShowMessageAsync("导入失败", ex.Message);
            }
        }

        /// <summary>
        /// Leaving a file route clears the imported courses and saves, but keeps the imported
        /// config and slots. Because a JW sync also sets `_importedViaFile`, choosing manual after
        /// JW clears those courses too.
        /// </summary>
        private void OnManualClick(object sender, RoutedEventArgs e)
        {
            if (_importedViaFile)
            {
                Data.Courses.Clear();
                AppState.Save();
                _importedViaFile = false;
            }
            _importedViaJw = false;
            _routeChosen = true;
            UpdateImportTiles();
            ShowStep(PageInfo, back: false);
        }

        /// <summary>
        /// Records the current sync mark, hides every step and the bottom bar, and shows the JW
        /// host. An existing `JwImportPage` is reused. The `-=`/`+=` pair keeps the handler
        /// subscribed only once, however often the page is opened.
        /// </summary>
        private void OnJwImportClick(object sender, RoutedEventArgs e)
        {
            _jwMode = true;
            _jwSyncMark = AppState.Data.Jw.LastSyncMs;

            // Hide the whole step stack and show the JW host
            StepWelcome.Visibility = Visibility.Collapsed;
            StepImport.Visibility = Visibility.Collapsed;
            StepInfo.Visibility = Visibility.Collapsed;
            StepSlots.Visibility = Visibility.Collapsed;
            StepCourses.Visibility = Visibility.Collapsed;
            StepNotify.Visibility = Visibility.Collapsed;
            StepDone.Visibility = Visibility.Collapsed;
            JwSubPage.Visibility = Visibility.Visible;

            BottomBar.Visibility = Visibility.Collapsed;
            BackButton.Visibility = Visibility.Visible;

            if (!(JwHost.Content is JwImportPage))
                JwHost.Content = new JwImportPage();

            AppState.DataChanged -= OnJwDataChanged;
            AppState.DataChanged += OnJwDataChanged;
        }

        /// <summary>
        /// No-op when not in JW mode. Dropping the host content discards the page. Silent mode is
        /// used from `ShowStep`; otherwise it returns to the import step.
        /// </summary>
        private void LeaveJwMode(bool silent)
        {
            if (!_jwMode) return;
            _jwMode = false;
            AppState.DataChanged -= OnJwDataChanged;
            JwSubPage.Visibility = Visibility.Collapsed;
            BottomBar.Visibility = Visibility.Visible;
            JwHost.Content = null;
            UpdateImportTiles();
            if (!silent) ShowStep(PageImport, back: false);
        }

        /// <summary>
        /// Treats the change as a JW import only if JW is active, its sync is newer than the mark
        /// and courses exist. Both import flags are set, so the tiles show JW as imported. The
        /// school name is copied from the JW school, saving only when it differs. No navigation
        /// happens here; the JW page stays up.
        /// </summary>
        private void OnJwDataChanged()
        {
            if (_handlingJwSync) return;
            var jw = Data.Jw;
            if (!jw.Active || jw.LastSyncMs <= _jwSyncMark || Data.Courses.Count == 0) return;
            _handlingJwSync = true;
            try
            {
                _importedViaJw = true;
                _importedViaFile = true;
                _routeChosen = true;
                var school = Core.JwStore.ById(jw.SchoolId);
                if (school is not null && !string.Equals(Data.Config.School, school.DisplayName, StringComparison.Ordinal))
                {
                    Data.Config.School = school.DisplayName;
                    AppState.Save();
                }
                FillFromExistingData();
                UpdateImportTiles();
            }
            finally { _handlingJwSync = false; }
        }

        /// <summary>
        /// Returns early if the tile text elements don't exist yet. The file tile shows as imported
        /// only when the import did not come through JW, and the manual tile shows as chosen only
        /// when nothing was imported.
        /// </summary>
        private void UpdateImportTiles()
        {
            if (JwTileDesc is null) return;
            JwTileDesc.Text = _importedViaJw ? "已导入" : "用教务账号自动抓课表";
            FileTileDesc.Text = _importedViaFile && !_importedViaJw ? "已导入" : "选择手机端导出的 .md 文件";
            ManualTileDesc.Text = _routeChosen && !_importedViaFile ? "已选择" : "一步步自己填";
        }

        /// <summary>
        /// Weeks are parsed and clamped to 1..`TotalWeeksMax`; "0" becomes 1, and non-numeric text
        /// keeps the previous value. The date is stored as yyyy-MM-dd.
        /// </summary>
        private void CommitSemester()
        {
            var weeks = int.TryParse(WeeksBox.Text.Trim(), out var w) ? Math.Clamp(w, 1, ScheduleConfig.TotalWeeksMax) : Data.Config.TotalWeeks;
            Data.Config.TotalWeeks = weeks;
            Data.Config.StartDate = PickedStartDate().ToString("yyyy-MM-dd");
            Data.Config.School = SchoolBox.Text.Trim();
            AppState.Save();
        }

        /// <summary>
        /// A fresh list each time, so the control receives a new `ItemsSource` and redraws.
        /// </summary>
        private void RefreshSlots()
        {
            SlotList.ItemsSource = Data.Slots.ToList();
            UpdatePrimaryState();
        }

        private async void OnAddSlotClick(object sender, RoutedEventArgs e)
        {
            var dialog = new SlotEditDialog(null) { XamlRoot = Content.XamlRoot, RequestedTheme = RootGrid.ActualTheme };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Result is not null)
            {
                Data.Slots.Add(dialog.Result);
                AppState.Save();
                RefreshSlots();
            }
        }

        /// <summary>
        /// Primary replaces the slot at its index, or appends the result if the slot is no longer
        /// in the list; Secondary deletes the slot.
        /// </summary>
        private async void OnSlotClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not SlotItem slot) return;
            var dialog = new SlotEditDialog(slot) { XamlRoot = Content.XamlRoot, RequestedTheme = RootGrid.ActualTheme };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && dialog.Result is not null)
            {
                var index = Data.Slots.IndexOf(slot);
                if (index >= 0) Data.Slots[index] = dialog.Result; else Data.Slots.Add(dialog.Result);
                AppState.Save();
                RefreshSlots();
            }
            else if (result == ContentDialogResult.Secondary)
            {
                Data.Slots.Remove(slot);
                AppState.Save();
                RefreshSlots();
            }
        }

        private void RefreshCourses()
        {
            // Sorted by the numeric day value; `OrderBy` is stable, so courses on the same day
            // keep their stored order. Each row keeps a reference to its source course for later
            // edit or delete lookups.
            var items = Data.Courses
                .OrderBy(c => (int)c.Day)
                .Select(c => new CourseRow
                {
                    Source = c,
                    Name = c.Name,
                    SubText = $"{WeekMath.DayName(c.Day)} · {c.Slot} · {c.Room}"
                })
                .ToList();
            CourseList.ItemsSource = items;
            CourseEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdatePrimaryState();
        }

        private async void OnAddCourseClick(object sender, RoutedEventArgs e)
        {
            var dialog = new CourseEditDialog(null) { XamlRoot = Content.XamlRoot, RequestedTheme = RootGrid.ActualTheme };
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Result is not null)
            {
                Data.Courses.Add(dialog.Result);
                AppState.Save();
                RefreshCourses();
            }
        }

        /// <summary>
        /// Primary replaces the course only while the original is still in the list; Secondary
        /// removes it. The list is saved and refreshed either way.
        /// </summary>
        private async void OnCourseClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not CourseRow row) return;
            var dialog = new CourseEditDialog(row.Source) { XamlRoot = Content.XamlRoot, RequestedTheme = RootGrid.ActualTheme };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && dialog.Result is not null)
            {
                var index = Data.Courses.IndexOf(row.Source);
                if (index >= 0) Data.Courses[index] = dialog.Result;
                AppState.Save();
                RefreshCourses();
            }
            else if (result == ContentDialogResult.Secondary)
            {
                Data.Courses.Remove(row.Source);
                AppState.Save();
                RefreshCourses();
            }
        }

        private sealed class CourseRow
        {
            public Course Source { get; init; } = null!;
            public string Name { get; init; } = "";
            public string SubText { get; init; } = "";
        }

        /// <summary>
        /// Sets and saves the done flag before opening the main window and closing this one.
        /// </summary>
        private void Finish()
        {
            Data.Settings.OnboardingDone = true;
            AppState.Save();
            App.ShowMainWindow();
            Close();
        }

        private async System.Threading.Tasks.Task ShowMessageAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = RootGrid.ActualTheme,
                Title = title,
                Content = message,
                CloseButtonText = "知道了",
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Converts the size from DIPs to pixels using the rasterization scale, caps it at the
        /// screen size minus 40 by 80 pixels, then centres it 20 pixels above the middle. Example:
        /// at scale 1.5 on a 1920×1080 screen, 940×700 becomes 1410×1000, and the window is placed
        /// at (255, 20). If anything throws, it falls back to a plain unscaled resize without
        /// centring.
        /// </summary>
        private void ResizeAndCenter(int width, int height)
        {
            try
            {
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                var scale = RootGrid.XamlRoot?.RasterizationScale ?? 1.0;
                var screenW = GetSystemMetrics(SM_CXSCREEN);
                var screenH = GetSystemMetrics(SM_CYSCREEN);
                var targetW = Math.Min((int)(width * scale), screenW - 40);
                var targetH = Math.Min((int)(height * scale), screenH - 80);
                var x = (screenW - targetW) / 2;
                var y = (screenH - targetH) / 2 - 20;
                SetWindowPos(hwnd, nint.Zero, x, y, targetW, targetH, SWP_NOZORDER | SWP_NOACTIVATE);
            }
            catch
            {
                AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            }
        }
    }
}
