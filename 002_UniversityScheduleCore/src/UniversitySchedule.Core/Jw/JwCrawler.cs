/*
 * Drives a school's academic system as described by a JwSchool adapter and turns its pages into
 * Course and ExamItem lists. One HttpClient with a cookie container carries the session, so calls
 * go through the same instance in order: SetCredentials, optionally FetchCaptchaBytesAsync, then
 * LoginAsync, then FetchCoursesAsync or FetchExamsAsync. Every request passes through SendAsync,
 * which fills {name} placeholders from _vars. RunStepAsync adds to _vars the values each step's
 * save rules extract. Parsing uses either MiniHtml table rows or a regex whose groups map to
 * fields, and results carry warnings plus the raw page body.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace UniversitySchedule.Core;

/// <summary>按适配文件（JwSchool）登录教务、抓课表和考试。一个实例一个 Cookie 会话，验证码、登录和抓取都走它。</summary>
public sealed class JwCrawler : IDisposable
{
    private readonly JwSchool _school;
    private readonly HttpClient _http;
    private readonly Uri? _base;
    /// <summary>占位符的值：{user}、{pass}、{captcha} 和步骤 save 存下的 {名字}。</summary>
    private readonly Dictionary<string, string> _vars = new(StringComparer.Ordinal);

    /// <summary>
    /// Registering the code-pages provider makes encodings such as GBK available to
    /// Encoding.GetEncoding on .NET.
    /// </summary>
    static JwCrawler() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public JwCrawler(JwSchool school)
    {
        _school = school;
        Uri.TryCreate(school.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out _base);
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(school.TimeoutMs) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) UniversitySchedule");
    }

    /// <summary>
    /// These values feed the {user}, {pass} and {captcha} placeholders, so they must be set before
    /// LoginAsync.
    /// </summary>
    public void SetCredentials(string user, string pass, string captcha = "")
    {
        _vars["user"] = user;
        _vars["pass"] = pass;
        _vars["captcha"] = captcha;
    }

    /// <summary>验证码图片，和登录同一个会话。</summary>
    public async Task<byte[]?> FetchCaptchaBytesAsync(CancellationToken ct = default)
    {
        // A null result means either no captcha is configured or the server did not return
        // success.
        if (string.IsNullOrWhiteSpace(_school.Captcha.Url)) return null;
        using var resp = await _http.GetAsync(Resolve(_school.Captcha.Url), ct);
        return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct) : null;
    }

    /// <summary>先跑课表页之前的步骤（存下令牌等），再提交登录表单。成功返回 null，否则返回给用户看的原因。</summary>
    public async Task<string?> LoginAsync(CancellationToken ct = default)
    {
        var target = _school.TargetStep();
        JwResponse? last = null;
        // Steps before the target step run in order; if target is null, s != target holds for each
        // non-null step, so all steps run.
        foreach (var step in _school.Steps.TakeWhile(s => s != target))
            last = await RunStepAsync(step, ct);

        var login = _school.Login;
        if (!string.IsNullOrWhiteSpace(login.Url))
            last = await SendAsync(login.Method, login.Url, login.Fields, login.Headers, _school.Charset, ct);
        if (last is null) return null;

        if (last.Code >= 400) return $"登录失败：教务服务器返回 {last.Code}";
        // Empty markers are skipped because Contains("") is always true and would fail every
        // login; the first configured text found is shown to the user.
        var text = login.FailText.FirstOrDefault(t => t.Length > 0 && last.Body.Contains(t, StringComparison.Ordinal));
        if (text is not null) return $"登录失败：{text}";
        // A redirect back to a failure URL is matched case-insensitively against the final URL
        // after redirects.
        if (login.FailUrl.Any(u => u.Length > 0 && last.FinalUrl.Contains(u, StringComparison.OrdinalIgnoreCase)))
            return _school.Captcha.Enabled ? "登录失败：请检查学号、密码和验证码" : "登录失败：请检查学号和密码";
        return null;
    }

    public async Task<JwFetchResult> FetchCoursesAsync(CancellationToken ct = default)
    {
        var step = _school.TargetStep();
        // The third value is the raw page body, empty here because nothing was fetched.
        if (step is null) return new JwFetchResult([], ["适配文件里没有课表页的抓取步骤"], "");
        var page = await RunStepAsync(step, ct);
        if (VerifyIssue(page) is { } issue) return new JwFetchResult([], [issue], page.Body);

        var warnings = new List<string>();
        var p = _school.Parse;
        // The same page body goes through either the regex parser or the HTML table parser, chosen
        // by the adapter's parse mode.
        var courses = IsRegex(p.Mode) ? CoursesByRegex(page.Body, warnings) : CoursesByHtml(page.Body, warnings);
        // The generic "nothing found" warning is added only when the parsers reported no specific
        // problem.
        if (courses.Count == 0 && warnings.Count == 0) warnings.Add("页面里没有找到课程");
        return new JwFetchResult(courses, warnings, page.Body);
    }

    public async Task<JwExamResult> FetchExamsAsync(CancellationToken ct = default)
    {
        var e = _school.Exam;
        if (!_school.HasExam) return new JwExamResult([], ["适配文件里没有考试页配置"], "");
        // The exam page uses its own charset if set, otherwise the school's, and sends no extra
        // headers.
        var page = await SendAsync(e.Method, e.Url, e.Params, new Dictionary<string, string>(),
            string.IsNullOrWhiteSpace(e.Charset) ? _school.Charset : e.Charset, ct);
        if (VerifyIssue(page) is { } issue) return new JwExamResult([], [issue], page.Body);

        var exams = new List<ExamItem>();
        if (IsRegex(e.Mode))
        {
            foreach (var f in RegexRows(page.Body, e.Regex, e.Groups))
                AddExam(exams, f.GetValueOrDefault("course"), f.GetValueOrDefault("room"), f.GetValueOrDefault("time"));
        }
        else if (Scope(page.Body, e.Root) is { } scope)
        {
            foreach (var cells in Rows(scope, e.Row))
                AddExam(exams, CellText(cells, e.Cells.CourseIndex), CellText(cells, e.Cells.RoomIndex), CellText(cells, e.Cells.TimeIndex));
        }
        // When no exams are found, including when the root element is missing, the result carries
        // a single warning.
        var warnings = exams.Count == 0 ? new List<string> { "页面里没有找到考试安排" } : new List<string>();
        return new JwExamResult(exams, warnings, page.Body);
    }

    public void Dispose() => _http.Dispose();

    // ---------------------------------------------------------------- 请求

    private async Task<JwResponse> RunStepAsync(JwStep step, CancellationToken ct)
    {
        var resp = await SendAsync(step.Method, step.Url, step.Params, step.Headers, _school.Charset, ct);
        foreach (var save in step.Save)
        {
            // Each save rule runs against the response body; a miss or an out-of-range group
            // leaves any earlier value for that name in place.
            var m = Regex.Match(resp.Body, save.Regex);
            if (m.Success && save.Group < m.Groups.Count) _vars[save.Name] = HtmlText.DecodeEntities(m.Groups[save.Group].Value);
        }
        return resp;
    }

    private async Task<JwResponse> SendAsync(string method, string url, Dictionary<string, string> fields,
        Dictionary<string, string> headers, string charset, CancellationToken ct)
    {
        var encoding = EncodingOf(charset);
        // Keys and filled values are percent-encoded as bytes of the configured charset, so with
        // GBK a Chinese value becomes GBK bytes and a space becomes '+'.
        var form = string.Join("&", fields.Select(kv =>
            HttpUtility.UrlEncode(kv.Key, encoding) + "=" + HttpUtility.UrlEncode(Fill(kv.Value), encoding)));
        // Anything other than POST, in any letter case, is sent as GET with the fields in the
        // query string.
        var get = !method.Equals("POST", StringComparison.OrdinalIgnoreCase);
        var target = Resolve(url);
        // A URL that already has a query gets the fields appended after '&'.
        if (get && form.Length > 0) target = new Uri(target + (target.Query.Length > 0 ? "&" : "?") + form);

        using var request = new HttpRequestMessage(get ? HttpMethod.Get : HttpMethod.Post, target);
        // ASCII is enough for the body because the form is already fully percent-encoded.
        if (!get) request.Content = new StringContent(form, Encoding.ASCII, "application/x-www-form-urlencoded");
        foreach (var (key, value) in headers) request.Headers.TryAddWithoutValidation(key, Fill(value));

        using var resp = await _http.SendAsync(request, ct);
        var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
        // The body is decoded with the configured charset regardless of the response's declared
        // type; the final URL reflects redirects and feeds the failure-URL checks.
        return new JwResponse((int)resp.StatusCode, encoding.GetString(bytes),
            resp.RequestMessage?.RequestUri?.ToString() ?? target.ToString(), bytes);
    }

    private Uri Resolve(string url)
    {
        var filled = Fill(url).Trim();
        // Only absolute http or https URLs are used as they are; everything else is resolved
        // against the base.
        if (Uri.TryCreate(filled, UriKind.Absolute, out var abs) && abs.Scheme.StartsWith("http", StringComparison.Ordinal)) return abs;
        if (_base is null) throw new InvalidOperationException("适配文件的 baseUrl 不是有效地址");
        return new Uri(_base, filled);
    }

    /// <summary>
    /// Unknown placeholders are left literally, so "{token}" stays in the URL if no step saved a
    /// token.
    /// </summary>
    private string Fill(string text) => Regex.Replace(text ?? "", @"\{(\w+)\}",
        m => _vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    private static Encoding EncodingOf(string charset)
    {
        // An empty charset means GBK; an unknown name falls back to UTF-8.
        try { return Encoding.GetEncoding(string.IsNullOrWhiteSpace(charset) ? "GBK" : charset.Trim()); }
        catch (ArgumentException) { return Encoding.UTF8; }
    }

    /// <summary>登录后的页面还是登录页（或有"请先登录"之类的字），说明会话没生效。</summary>
    private string? VerifyIssue(JwResponse page)
    {
        var login = _school.Login;
        // Any status of 400 or more is reported before the session markers are checked.
        if (page.Code >= 400) return $"教务服务器返回 {page.Code}";
        if (login.VerifyFailText.Any(t => t.Length > 0 && page.Body.Contains(t, StringComparison.Ordinal))
            || login.VerifyFailUrl.Any(u => u.Length > 0 && page.FinalUrl.Contains(u, StringComparison.OrdinalIgnoreCase)))
            return "登录状态无效（会话可能已过期），请重新登录";
        return null;
    }

    // ---------------------------------------------------------------- 解析

    private static bool IsRegex(string mode) => mode.Equals("regex", StringComparison.OrdinalIgnoreCase);

    private static HNode? Scope(string html, string root)
    {
        var doc = MiniHtml.Parse(html);
        // An empty root means the whole document; a root that is not found yields null, which
        // callers report.
        return string.IsNullOrWhiteSpace(root) ? doc : MiniHtml.First(doc, root);
    }

    /// <summary>数据行的单元格；全是 th 的表头行跳过。</summary>
    private static IEnumerable<List<HNode>> Rows(HNode scope, string row) =>
        MiniHtml.Select(scope, string.IsNullOrWhiteSpace(row) ? "tr" : row)
            .Select(r => MiniHtml.Cells(r) is { Count: > 0 } cells ? cells : r.Children)
            .Where(cells => cells.Any(c => c.Tag != "th"));

    /// <summary>
    /// Out-of-range indexes, including -1 for an unconfigured column, read as an empty string.
    /// </summary>
    private static string CellText(List<HNode> cells, int index) =>
        index >= 0 && index < cells.Count ? cells[index].Text() : "";

    /// <summary>
    /// Singleline lets '.' span line breaks. Each match becomes a field map holding only group
    /// indexes that exist. Values have tags replaced by spaces, entities decoded and whitespace
    /// collapsed: "&lt;td&gt;\n Math &lt;/td&gt;" becomes "Math".
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> RegexRows(string text, string pattern, Dictionary<string, int> groups) =>
        string.IsNullOrWhiteSpace(pattern) ? [] : Regex.Matches(text, pattern, RegexOptions.Singleline).Select(m =>
            groups.Where(g => g.Value >= 0 && g.Value < m.Groups.Count).ToDictionary(g => g.Key,
                g => Regex.Replace(HtmlText.DecodeEntities(Regex.Replace(m.Groups[g.Value].Value, "<[^>]*>", " ")), @"\s+", " ").Trim(),
                StringComparer.OrdinalIgnoreCase));

    private static void AddExam(List<ExamItem> exams, string? course, string? room, string? time)
    {
        // Rows without a course name are dropped silently.
        if (string.IsNullOrWhiteSpace(course)) return;
        // The time is normalized the same way ParseExamStart expects before it is stored.
        exams.Add(new ExamItem { Course = course, Room = room ?? "", Time = SchoolDate.NormalizeText(time ?? "").Trim() });
    }

    private List<Course> CoursesByHtml(string html, List<string> warnings)
    {
        var p = _school.Parse;
        var courses = new List<Course>();
        if (Scope(html, p.Root) is not { } scope)
        {
            warnings.Add($"页面里找不到课表（{p.Root}）");
            return courses;
        }
        var c = p.Course;
        var s = p.Session;
        // Rows defaults to "tr" and uses a row's cells, falling back to its children; rows where
        // every cell is a th, and rows with no cells, are skipped.
        foreach (var cells in Rows(scope, p.Row))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["name"] = CellText(cells, c.NameIndex), ["teacher"] = CellText(cells, c.TeacherIndex),
                ["credit"] = CellText(cells, c.CreditIndex), ["type"] = CellText(cells, c.TypeIndex),
                ["exam"] = CellText(cells, c.ExamIndex), ["examType"] = CellText(cells, c.ExamTypeIndex),
            };
            // Rows without a name are treated as non-course rows and skipped without a warning.
            if (row["name"].Length == 0) continue;
            // 上课时间：session.cell 指的格子里每个 session.row 是一次；没给 cell 时就在本行里。
            var sessions = s.CellIndex < 0 ? [cells]
                : s.CellIndex < cells.Count ? Rows(cells[s.CellIndex], s.Row).ToList() : [];
            // This also covers a session cell index past the end of the row.
            if (sessions.Count == 0) warnings.Add($"「{row["name"]}」没有读到上课时间");
            foreach (var session in sessions)
            {
                // The same row map is reused for each session; AddCourses reads it immediately, so
                // overwriting these four keys per session is enough.
                row["weeks"] = CellText(session, s.WeeksIndex);
                row["day"] = CellText(session, s.DayIndex);
                row["period"] = CellText(session, s.PeriodIndex);
                row["room"] = CellText(session, s.RoomIndex);
                AddCourses(courses, row, warnings);
            }
        }
        return courses;
    }

    private List<Course> CoursesByRegex(string text, List<string> warnings)
    {
        var courses = new List<Course>();
        foreach (var row in RegexRows(text, _school.Parse.Regex, _school.Parse.Groups))
            if (row.GetValueOrDefault("name") is { Length: > 0 }) AddCourses(courses, row, warnings);
        return courses;
    }

    /// <summary>一次上课时间变成一到多条课程：周次不连续（如 1-8,10-16 周、单双周）时按连续段拆开。</summary>
    private void AddCourses(List<Course> courses, Dictionary<string, string> row, List<string> warnings)
    {
        var name = row["name"];
        var day = DayOf(row.GetValueOrDefault("day") ?? "");
        var periods = Numbers(row.GetValueOrDefault("period") ?? "", _ => true);
        var weeks = WeekRuns(row.GetValueOrDefault("weeks") ?? "");
        // If any one of day, periods or weeks is unreadable, no course is added, and the raw text
        // is quoted in a warning with trailing spaces trimmed.
        if (day == 0 || periods.Count == 0 || weeks.Count == 0)
        {
            warnings.Add($"「{name}」的上课时间读不懂：{row.GetValueOrDefault("weeks")} {row.GetValueOrDefault("day")} {row.GetValueOrDefault("period")}".TrimEnd());
            return;
        }
        // Each period number goes through the slot name template and the pieces are joined:
        // periods "3-4" with template "P{n}" and join "," give "P3,P4".
        var slot = string.Join(_school.Slot.Join, periods.Select(n => _school.Slot.NameTemplate.Replace("{n}", n.ToString())));
        // One Course is created per continuous week run; all runs share the same day, slot and
        // room.
        foreach (var (from, to) in weeks)
        {
            var course = new Course
            {
                Name = name,
                Teacher = row.GetValueOrDefault("teacher") ?? "",
                Room = row.GetValueOrDefault("room") ?? "",
                Day = day,
                Slot = slot,
                WeekStart = from,
                WeekEnd = to,
                ExamType = row.GetValueOrDefault("examType") ?? "",
            };
            // Type and Exam are set only when non-empty, so Course's own defaults stay otherwise.
            if (row.GetValueOrDefault("type") is { Length: > 0 } type) course.Type = type;
            if (row.GetValueOrDefault("exam") is { Length: > 0 } exam) course.Exam = exam;
            // Credit is parsed with the invariant culture, so "2.5" reads the same under any
            // locale; unparseable credit leaves the default.
            if (double.TryParse(row.GetValueOrDefault("credit"), System.Globalization.CultureInfo.InvariantCulture, out var credit))
                course.Credit = credit;
            courses.Add(course);
        }
    }

    /// <summary>"1"、"周一"、"星期日" → 1..7；读不出为 0。</summary>
    private static int DayOf(string text)
    {
        // The first usable character wins, so "周三" gives 3 and "3-4" also gives 3.
        foreach (var ch in SchoolDate.NormalizeText(text))
        {
            // Digits outside 1–7 are passed over rather than returned.
            if (ch is >= '1' and <= '7') return ch - '0';
            var i = "一二三四五六日天".IndexOf(ch);
            // Both 日 and 天 map to 7: index 6 gives 7, and index 7 is capped to 7.
            if (i >= 0) return Math.Min(i + 1, 7);
        }
        return 0;
    }

    /// <summary>"1-3,5" → 1,2,3,5；keep 过滤单双周。</summary>
    private static List<int> Numbers(string text, Func<int, bool> keep)
    {
        var set = new SortedSet<int>();
        // Matches a single number or a range joined by -, ~, 至 or full-width dashes, with optional
        // spaces.
        foreach (Match m in Regex.Matches(SchoolDate.NormalizeText(text), @"(\d+)(?:\s*[-~～－至]\s*(\d+))?"))
        {
            var a = int.Parse(m.Groups[1].Value);
            var b = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : a;
            // Reversed ranges are accepted, so "5-3" gives 3, 4, 5, and values above
            // ScheduleConfig.TotalWeeksMax are dropped; this cap also applies when parsing
            // periods.
            for (var n = Math.Min(a, b); n <= Math.Min(Math.Max(a, b), ScheduleConfig.TotalWeeksMax); n++)
                if (keep(n)) set.Add(n);
        }
        return set.ToList();
    }

    /// <summary>"1-8,10-16周(双)" → 连续段 [(1,8),(10,10),(12,12)…]。</summary>
    private static List<(int From, int To)> WeekRuns(string text)
    {
        var weeks = new SortedSet<int>();
        // The odd/even filter applies per comma part: "1-4,6-9(单)" keeps 1–4 from the first part
        // and only 7 and 9 from the second.
        foreach (var part in text.Split([',', '，', '、', ';', '；']))
            weeks.UnionWith(Numbers(part, n => !(part.Contains('单') && n % 2 == 0) && !(part.Contains('双') && n % 2 == 1)));
        var runs = new List<(int From, int To)>();
        foreach (var w in weeks)
        {
            // A week extends the last run only if it directly follows it: 1, 2, 3, 4, 7, 9 become
            // (1,4), (7,7), (9,9).
            if (runs.Count > 0 && runs[^1].To == w - 1) runs[^1] = (runs[^1].From, w);
            else runs.Add((w, w));
        }
        return runs;
    }
}
