/*
 * Drives the page for importing a timetable from a school's jw system: the user picks a school
 * from an auto-suggest box, enters an account and optional captcha, logs in and fetches courses,
 * then the courses are merged into the shared AppData. The `_loading` flag silences control events
 * while `OnLoaded` fills controls from the saved `JwSettings`. Every path that commits a school
 * goes through `ApplySchool`, which saves the choice and resets the session and captcha. A single
 * `JwCrawler` is cached per school id, so the captcha and the login that follows share one
 * session; `OnFetch` takes that crawler over and disposes it itself. The page also edits the
 * auto-refresh mode and time and imports or exports school config files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Platform;
using WinRT.Interop;

namespace UniversitySchedule.Win.Pages;

public sealed partial class JwImportPage : Page, ICrumbProvider
{
    public JwImportPage() => InitializeComponent();

    public IReadOnlyList<string> Crumbs() => ["我的", "课程管理", "教务导入"];

    /// <summary>
    /// Both properties read through AppState on every access, so edits go straight into the shared
    /// settings object; they reach storage only when `AppState.Save` is called.
    /// </summary>
    AppData Data => AppState.Data;
    JwSettings Settings => Data.Jw;

    /// <summary>学校列表候选项。</summary>
    List<JwSchool> _schools = [];

    /// <summary>搜索框当前确认的学校。</summary>
    JwSchool? _selectedSchool;

    /// <summary>
    /// True for the whole of `OnFetch`; it blocks a second fetch and drives the busy ring and
    /// button state in `UpdateBusy`.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Starts true so that control events raised while XAML initializes, and while `OnLoaded` fills
    /// controls, neither write settings nor open the suggestion list.
    /// </summary>
    bool _loading = true;

    /// <summary>
    /// The cached crawler and the school id it was built for; an empty id means nothing is cached.
    /// </summary>
    JwCrawler? _crawler;
    string _crawlerSchoolId = "";

    JwSchool? SelectedSchool => _selectedSchool;

    /// <summary>
    /// The label is both what the list shows and what `ResolveSchool` matches, e.g. DisplayName "X"
    /// with Origin "external" gives "X（已导入）", so typing the suffix still matches.
    /// </summary>
    static string LabelOf(JwSchool s) => s.DisplayName + (s.Origin == "external" ? "（已导入）" : "");

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Set here as well as in the field initializer, so every run of `OnLoaded` is guarded, not
        // only the first.
        _loading = true;
        LoadSchools();
        LoadAccount();
        LoadAutoMode();
        _loading = false;
        UpdateBusy();
        // Fire-and-forget is acceptable here because `LoadCaptchaAsync` catches its own
        // exceptions.
        _ = LoadCaptchaAsync();
    }

    /// <summary>
    /// Leaving the page drops the cached session; a fetch in progress keeps its own crawler
    /// reference and is not affected.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs e) => DisposeCrawler();

    /// <summary>拿到当前学校的爬虫，必要时重建。换学校会丢掉它的登录会话。</summary>
    JwCrawler GetCrawler(JwSchool school)
    {
        // Reused only for the same school id; any other school disposes the old crawler first,
        // losing its login session and captcha.
        if (_crawler is not null && _crawlerSchoolId == school.Id) return _crawler;

        DisposeCrawler();
        _crawler = new JwCrawler(school);
        _crawlerSchoolId = school.Id;
        return _crawler;
    }

    void DisposeCrawler()
    {
        _crawler?.Dispose();
        _crawler = null;
        _crawlerSchoolId = "";
    }

    // ---------------------------------------------------------------- 学校 & 账号

    void LoadSchools()
    {
        _schools = JwStore.ListSchools();

        // Prefers the saved SchoolId and falls back to the first school; with an empty list the
        // selection stays null, the box is emptied and the hint is shown.
        var selected = _schools.FirstOrDefault(s => s.Id == Settings.SchoolId) ?? _schools.FirstOrDefault();
        _selectedSchool = selected;
        SchoolBox.Text = selected is null ? "" : LabelOf(selected);
        // Resets the items to the full list without opening the dropdown.
        ShowSuggestions("", false);

        SchoolHint.Visibility = _schools.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SchoolHint.Text = _schools.Count == 0 ? "还没有学校配置。请先在下方「导入适配文件」。" : "";
    }

    void LoadAccount()
    {
        // The stored password is never shown. The placeholder only tells whether one exists, and
        // an empty PassBox at fetch time means "use the stored one".
        var (user, pass, remember) = JwStore.LoadAccount(Settings);

        UserBox.Text = user;
        RememberSwitch.IsOn = remember;
        PassBox.Password = "";
        PassBox.PlaceholderText = string.IsNullOrEmpty(pass) ? "教务处密码" : "密码不可查看，重新输入以更新密码";
    }

    /// <summary>把下拉列表收窄到和 keyword 匹配的学校。匹配忽略大小写。</summary>
    void ShowSuggestions(string keyword, bool open)
    {
        // A null keyword is treated as empty, and an empty key matches every school.
        string key = (keyword ?? "").Trim();
        var shown = _schools
            .Where(s => key.Length == 0 || LabelOf(s).Contains(key, StringComparison.OrdinalIgnoreCase))
            .Select(LabelOf)
            .ToList();
        SchoolBox.ItemsSource = shown;
        // The dropdown opens only when asked to and only when there is something to show.
        SchoolBox.IsSuggestionListOpen = open && shown.Count > 0;

        // Hides a leftover "not found" hint once the current text matches something.
        if (shown.Count > 0 && _schools.Count > 0) SchoolHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>按文本匹配学校：先全等，再包含，都不分大小写。</summary>
    JwSchool? ResolveSchool(string text)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        // Example: for labels "Alpha University" and "Alpha Institute", "alpha university" matches
        // exactly, while "alpha" falls through to the contains test and picks whichever comes
        // first in the list.
        return _schools.FirstOrDefault(s => string.Equals(LabelOf(s), t, StringComparison.OrdinalIgnoreCase))
               ?? _schools.FirstOrDefault(s => LabelOf(s).Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    void OnSchoolTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        if (_loading) return;
        // Text set in code (e.g. by `ApplySchool` or a chosen suggestion) must not reopen the
        // list.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return; // only react to typing
        ShowSuggestions(sender.Text, true);
    }

    void OnSchoolSuggestionChosen(AutoSuggestBox sender, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // Only fills the box; the school is committed later by QuerySubmitted or by losing focus.
        if (args.SelectedItem is string label) sender.Text = label;
    }

    void OnSchoolQuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        if (_loading) return;
        string? chosen = args.ChosenSuggestion as string;
        // A clicked suggestion wins over the typed query text.
        string text = (chosen ?? args.QueryText ?? "").Trim();

        // Enter on empty text or on the confirmed school just opens the full list.
        if (chosen is null)
        {
            string current = _selectedSchool is null ? "" : LabelOf(_selectedSchool);
            if (text.Length == 0 || string.Equals(text, current, StringComparison.OrdinalIgnoreCase))
            {
                ShowSuggestions("", true);
                return;
            }
        }

        var school = ResolveSchool(text);
        if (school is null)
        {
            ShowSuggestions(sender.Text, true);
            // With no schools at all, the "no config" hint from `LoadSchools` is left in place
            // instead of being replaced by "not found".
            if (_schools.Count > 0)
            {
                SchoolHint.Text = $"没有找到「{text}」，换个关键词试试";
                SchoolHint.Visibility = Visibility.Visible;
            }
            return;
        }
        ApplySchool(school);
    }

    void OnSchoolLostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Deferred so that `CommitSchoolText` sees the focus and suggestion-list state after this
        // event settles; it does nothing if the box has focus again or its list is open.
        DispatcherQueue.TryEnqueue(CommitSchoolText);
    }

    void CommitSchoolText()
    {
        if (_loading) return;
        if (SchoolBox.IsSuggestionListOpen) return;
        if (SchoolBox.FocusState != FocusState.Unfocused) return;

        string text = SchoolBox.Text.Trim();
        // Clearing the box does not clear the selection; the last committed label comes back.
        if (text.Length == 0)
        {
            if (_selectedSchool is not null) SchoolBox.Text = LabelOf(_selectedSchool);
            return;
        }

        var school = ResolveSchool(text);
        if (school is null)
        {
            // No match: revert to the last committed school.
            SchoolBox.Text = _selectedSchool is null ? "" : LabelOf(_selectedSchool);
            return;
        }

        ApplySchool(school);
    }

    void ApplySchool(JwSchool school)
    {
        // Computed before the field is overwritten; a first selection, coming from null, counts as
        // a change.
        bool changed = _selectedSchool?.Id != school.Id;
        _selectedSchool = school;

        if (_schools.Count > 0) SchoolHint.Visibility = Visibility.Collapsed;
        // Assigning only when the text differs avoids a redundant text change on the box.
        if (!string.Equals(SchoolBox.Text, LabelOf(school), StringComparison.Ordinal)) SchoolBox.Text = LabelOf(school);
        // Persists only when the id really changed, which avoids a save on every confirm of the
        // same school.
        if (Settings.SchoolId != school.Id)
        {
            Settings.SchoolId = school.Id;
            AppState.Save();
        }

        // Re-confirming the same school keeps the current session, captcha and banners.
        if (!changed) return;

        DisposeCrawler();
        ClearBanners();
        _ = LoadCaptchaAsync();
    }

    // ---------------------------------------------------------------- 验证码

    async Task LoadCaptchaAsync()
    {
        var school = SelectedSchool;
        // With no school, or captcha disabled for it, the panel is hidden and any old image is
        // released.
        if (school is null || !school.Captcha.Enabled)
        {
            CaptchaPanel.Visibility = Visibility.Collapsed;
            CaptchaImage.Source = null;
            return;
        }

        CaptchaPanel.Visibility = Visibility.Visible;
        try
        {
            // Uses the cached crawler so the captcha belongs to the same session that `OnFetch`
            // later logs in with.
            var bytes = await GetCrawler(school).FetchCaptchaBytesAsync();
            // Null or empty bytes leave the previous image in place.
            if (bytes is null || bytes.Length == 0) return;

            using var stream = new MemoryStream(bytes);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream.AsRandomAccessStream());
            CaptchaImage.Source = image;
        }
        catch
        {
            // 验证码加载失败时不影响页面其它内容
        }
    }

    async void OnRefreshCaptcha(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        await LoadCaptchaAsync();
    }

    // ---------------------------------------------------------------- 登录抓取

    async void OnFetch(object sender, RoutedEventArgs e)
    {
        // Guards against re-entry, e.g. a click that arrives before `UpdateBusy` has disabled the
        // button.
        if (_busy) return;
        ClearBanners();

        var school = SelectedSchool;
        if (school is null)
        {
            // Empty box text means no school config exists; non-empty text means the typed text
            // matched no school.
            ShowError(string.IsNullOrWhiteSpace(SchoolBox.Text)
                ? "还没有可用的学校配置，请先导入适配文件。"
                : $"没有找到「{SchoolBox.Text.Trim()}」，请从下拉列表里选一个学校。");
            return;
        }

        string user = UserBox.Text.Trim();
        string storedPass = JwStore.DecryptPassword(Settings.Password);
        string typedPass = PassBox.Password;
        // Typed text wins; an empty PassBox falls back to the decrypted stored password, so the
        // check below fails only when both are empty.
        string pass = string.IsNullOrEmpty(typedPass) ? storedPass : typedPass;

        if (user.Length == 0 || pass.Length == 0)
        {
            ShowError("请填写学号和密码。");
            return;
        }

        string captcha = CaptchaBox.Text.Trim();
        if (school.Captcha.Enabled && captcha.Length == 0)
        {
            ShowError("请输入验证码。");
            return;
        }

        // The account is handed to JwStore, along with the remember switch, before the login is
        // attempted.
        JwStore.SaveAccount(Settings, user, pass, RememberSwitch.IsOn);
        Settings.SchoolId = school.Id;
        CaptchaBox.Text = ""; // 验证码只能用一次
        _busy = true;
        UpdateBusy();
        ShowStatus($"正在登录「{school.DisplayName}」…");

        var crawler = GetCrawler(school);
        _crawler = null; // 这次抓取用完自己释放：抓取中换学校或离开页面都不会释放掉它
        // Clearing the id as well ensures the next `GetCrawler` call builds a fresh crawler
        // instead of matching a stale id.
        _crawlerSchoolId = "";
        try
        {
            crawler.SetCredentials(user, pass, captcha);

            // A null result means success; any text is shown as the error. Each early return still
            // runs the finally block.
            var loginError = await crawler.LoginAsync();
            if (loginError is not null)
            {
                ShowError(loginError);
                return;
            }

            ShowStatus("登录成功，正在读取课表…");

            var fetch = await crawler.FetchCoursesAsync();
            // The raw result is stored even when no courses were parsed.
            JwStore.SaveLastRaw(fetch.Raw);

            if (fetch.Courses.Count == 0)
            {
                // Only the first warning is shown; with none, a generic hint about not being
                // logged in or a changed page layout is used.
                string hint = fetch.Warnings.FirstOrDefault();
                ShowError("没能从页面里读出课程" + (string.IsNullOrEmpty(hint) ? "（可能是未登录或页面结构变了）" : "：" + hint));
                return;
            }

            // Apply merges the courses into the app data; its returned text is appended to the
            // success note.
            string summary = JwSync.Apply(Data, fetch.Courses, school);
            Settings.Active = true;
            // Stored as milliseconds since the Unix epoch, and the last auto-refresh error is
            // cleared, so `UpdateLastSyncText` shows a clean status.
            Settings.LastSyncMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            Settings.LastError = "";
            AppState.Save();

            ShowNote($"导入成功，共 {fetch.Courses.Count} 条课程数据{summary}");
            UpdateLastSyncText();
        }
        catch (Exception ex)
        {
            ShowError("抓取失败：" + ex.Message);
        }
        finally
        {
            _busy = false;
            // This crawler was detached from the cache, so disposing it here is the only release.
            // The captcha reload below therefore gets a new crawler from `GetCrawler`.
            crawler.Dispose();
            UpdateBusy();
            await LoadCaptchaAsync(); // 换一张新的，旧的可能已经过期
        }
    }

    void UpdateBusy()
    {
        BusyRing.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        BusyRing.IsActive = _busy;
        FetchButtonText.Text = _busy ? "处理中…" : "登录并抓取课表";
        FetchButton.IsEnabled = !_busy;
    }

    // ---------------------------------------------------------------- 自动刷新

    void LoadAutoMode()
    {
        var mode = Settings.AutoMode;
        // An AutoMode value other than these three leaves every radio button unchecked.
        ModeOff.IsChecked = mode == "off";
        ModeLaunch.IsChecked = mode == "launch";
        ModeDaily.IsChecked = mode == "daily";

        // An unparseable or empty AutoTime falls back to 07:30.
        if (TimeSpan.TryParse(Settings.AutoTime, out var ts)) DailyTime.SelectedTime = ts;
        else DailyTime.SelectedTime = new TimeSpan(7, 30, 0);

        DailyPanel.Visibility = mode == "daily" ? Visibility.Visible : Visibility.Collapsed;
        UpdateLastSyncText();
    }

    void OnAutoModeChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        // Checks daily first, then launch; anything else is saved as "off".
        Settings.AutoMode = ModeDaily.IsChecked == true ? "daily"
                          : ModeLaunch.IsChecked == true ? "launch" : "off";
        DailyPanel.Visibility = Settings.AutoMode == "daily" ? Visibility.Visible : Visibility.Collapsed;
        AppState.Save();
    }

    void OnDailyTimeChanged(object sender, TimePickerSelectedValueChangedEventArgs e)
    {
        if (_loading) return;

        if (DailyTime.SelectedTime is { } t)
        {
            // Zero-padded, e.g. 7 h 5 min becomes "07:05", a form `TimeSpan.TryParse` in
            // `LoadAutoMode` reads back.
            Settings.AutoTime = $"{t.Hours:00}:{t.Minutes:00}";
            AppState.Save();
        }
    }

    void UpdateLastSyncText()
    {
        // Until a fetch has succeeded, the time and error fields are not shown.
        if (!Settings.Active)
        {
            LastSyncText.Text = "还没有从教务导入过课表";
            return;
        }

        string text = "上次刷新：" + JwSync.LastSyncText(Settings.LastSyncMs);
        if (!string.IsNullOrWhiteSpace(Settings.LastError)) text += " · 上次自动刷新失败：" + Settings.LastError;
        LastSyncText.Text = text;
    }

    // ---------------------------------------------------------------- 管理学校配置文件

    async void OnImportConfig(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            };
            picker.FileTypeFilter.Add(".json");
            picker.FileTypeFilter.Add(".txt");
            // Desktop WinUI pickers need an owner window handle; `App.PickerOwner` must be set
            // before this runs.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.PickerOwner!));

            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            var text = await Windows.Storage.FileIO.ReadTextAsync(file);
            var (ok, message) = JwStore.ImportConfig(text);

            // The list is reloaded even when the import failed, and the selection is re-picked
            // from the saved SchoolId.
            LoadSchools();
            DisposeCrawler(); // 选中的学校或它的配置可能变了，会话和验证码都要重来
            _ = LoadCaptchaAsync();
            if (ok) ShowNote(message);
            else ShowError(message);
        }
        catch (Exception ex)
        {
            ShowError("导入失败：" + ex.Message);
        }
    }

    async void OnExportConfig(object sender, RoutedEventArgs e)
    {
        var school = SelectedSchool;
        if (school is null) return;

        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = school.Id + ".json",
            };
            picker.FileTypeChoices.Add("JSON", [".json"]);
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.PickerOwner!));

            var file = await picker.PickSaveFileAsync();
            if (file is null) return;

            await Windows.Storage.FileIO.WriteTextAsync(file, JwStore.ConfigText(school.Id));
            ShowNote($"已导出「{school.DisplayName}」的适配文件");
        }
        catch (Exception ex)
        {
            ShowError("导出失败：" + ex.Message);
        }
    }

    async void OnExportExample(object sender, RoutedEventArgs e)
    {
        try
        {
            // The example ships under Assets/jw in the app's base directory and is copied
            // verbatim.
            string src = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "jw", "example.json");
            if (!System.IO.File.Exists(src)) { ShowError("找不到示例文件（安装包不完整）。"); return; }

            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "适配文件示例.json",
            };
            picker.FileTypeChoices.Add("JSON", [".json"]);
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.PickerOwner!));

            var file = await picker.PickSaveFileAsync();
            if (file is null) return;

            await Windows.Storage.FileIO.WriteTextAsync(file, System.IO.File.ReadAllText(src));
            ShowNote("已导出适配文件示例");
        }
        catch (Exception ex)
        {
            ShowError("导出失败：" + ex.Message);
        }
    }

    // ---------------------------------------------------------------- banners

    void ClearBanners()
    {
        // Every operation starts from hidden banners; `ShowError` and `ShowNote` hide only the
        // status banner, so without this an error and a note could show together.
        StatusBanner.Visibility = Visibility.Collapsed;
        ErrorBanner.Visibility = Visibility.Collapsed;
        NoteBanner.Visibility = Visibility.Collapsed;
    }

    void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Replaces the in-progress status with the error; the note banner is left untouched.
    /// </summary>
    void ShowError(string text)
    {
        StatusBanner.Visibility = Visibility.Collapsed;
        ErrorText.Text = text;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    void ShowNote(string text)
    {
        StatusBanner.Visibility = Visibility.Collapsed;
        NoteText.Text = text;
        NoteBanner.Visibility = Visibility.Visible;
    }
}
