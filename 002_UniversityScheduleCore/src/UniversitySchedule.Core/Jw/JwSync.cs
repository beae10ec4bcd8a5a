/*
 * Refreshes data from a school's site using the remembered account and merges what it fetches into
 * the app data. RunAsync and RunExamsAsync check the same things first: a saved user and password,
 * a school config that resolves, and no captcha. Then each logs in through a crawler before
 * fetching, and any exception becomes a failure tuple instead of propagating. Apply reuses old
 * colors by course name and replaces the slot table only while it is still the stock six-slot
 * list. It also adds slot names that courses mention and raises the week count, and its returned
 * text is appended to the success message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UniversitySchedule.Core;

public static class JwSync
{
    public const string ModeOff = "off";
    public const string ModeLaunch = "launch";
    public const string ModeDaily = "daily";
    public static readonly TimeSpan LaunchMinGap = TimeSpan.FromMinutes(30);

    /// <summary>用保存的密码自动登录刷新，不弹界面。</summary>
    public static async Task<(bool ok, string message, int count)> RunAsync(AppData data, CancellationToken ct = default)
    {
        var settings = data.Jw;
        // The remember flag is ignored here. A password that wasn't remembered is stored as "", so
        // it fails the check below.
        var (user, pass, _) = JwStore.LoadAccount(settings);
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return (false, "没有保存的教务密码，请到「教务导入」登录一次并勾选「记住密码」", 0);

        // If the saved school id no longer resolves, falls back to the first listed school, which
        // is FirstBuiltin when present.
        var school = JwStore.ById(settings.SchoolId) ?? JwStore.ListSchools().FirstOrDefault();
        if (school == null) return (false, "没有可用的学校配置", 0);
        // There is no UI to show a captcha, so such schools are refused before any network call.
        if (school.Captcha.Enabled) return (false, "该校登录需要验证码，无法自动刷新", 0);

        try
        {
            using var crawler = new JwCrawler(school);
            crawler.SetCredentials(user, pass);
            // A null result means the login worked. Anything else is a message shown to the user
            // as it stands.
            var loginIssue = await crawler.LoginAsync(ct);
            if (loginIssue != null) return (false, loginIssue, 0);

            var harvest = await crawler.FetchCoursesAsync(ct);
            // The raw page is saved before the empty check, so it is kept even when parsing finds
            // no courses. An empty Raw deletes the file instead.
            JwStore.SaveLastRaw(harvest.Raw);
            if (harvest.Courses.Count == 0) return (false, "没能读出课程（可能是教务页面结构变了）", 0);

            var extra = Apply(data, harvest.Courses, school);
            // Active, LastSyncMs and LastError change only on success. The exception path sets
            // only LastError, and the early returns leave settings untouched.
            settings.Active = true;
            settings.LastSyncMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            settings.LastError = "";
            // For example, 12 courses plus the extra text "，节次改为教务的 6 节" make a single combined
            // message.
            return (true, $"已更新 {harvest.Courses.Count} 条安排{extra}", harvest.Courses.Count);
        }
        catch (Exception ex)
        {
            settings.LastError = ex.Message;
            return (false, "刷新失败：" + ex.Message, 0);
        }
    }

    /// <summary>重抓一次考试、写回课表里的考试列表。
    /// 没从教务导入过、或学校配置里没有考试页就直接说清。</summary>
    public static async Task<(bool ok, string message, int count)> RunExamsAsync(AppData data, CancellationToken ct = default)
    {
        var settings = data.Jw;
        // Active is set only by a successful RunAsync, so exams can be refreshed only after a
        // course import has worked.
        if (!settings.Active) return (false, "当前课表不是从教务导入的，没有可刷新的考试来源", 0);

        var (user, pass, _) = JwStore.LoadAccount(settings);
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return (false, "没有保存的教务密码，请到「教务导入」登录一次并勾选「记住密码」", 0);

        var school = JwStore.ById(settings.SchoolId) ?? JwStore.ListSchools().FirstOrDefault();
        if (school == null) return (false, "没有可用的学校配置", 0);
        // Exam support is checked before the captcha, so a school with neither gets the exam
        // message.
        if (!school.HasExam) return (false, "该校的适配文件里没有考试页配置", 0);
        if (school.Captcha.Enabled) return (false, "该校登录需要验证码，无法自动刷新", 0);

        try
        {
            using var crawler = new JwCrawler(school);
            crawler.SetCredentials(user, pass);
            var loginIssue = await crawler.LoginAsync(ct);
            if (loginIssue != null) return (false, loginIssue, 0);

            var harvest = await crawler.FetchExamsAsync(ct);
            if (harvest.Exams.Count == 0)
                return (false, harvest.Warnings.FirstOrDefault() ?? "没读到考试安排", 0);

            // The exam list is replaced as a whole, not merged.
            data.Exams = harvest.Exams;
            return (true, $"已更新 {harvest.Exams.Count} 场考试", harvest.Exams.Count);
        }
        catch (Exception ex)
        {
            // Unlike RunAsync, this path does not record LastError.
            return (false, "刷新失败：" + ex.Message, 0);
        }
    }

    /// <summary>写入课表。颜色尽量认老课程（按课名），节次和周数也一起对齐教务的。</summary>
    public static string Apply(AppData data, List<Course> courses, JwSchool? school)
    {
        // 颜色：同课名且能看出老颜色的用老的。
        var oldColor = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only colors CoursePalette can parse are remembered. When an old name repeats, the last
        // such course's color wins.
        foreach (var c in data.Courses)
            if (CoursePalette.TryParse(c.Color, out _, out _)) oldColor[c.Name] = c.Color;

        var withColor = new List<Course>(courses.Count);
        foreach (var c in courses)
        {
            // An incoming course that already has a parsable color keeps it. Otherwise the old
            // color is set on c.Clone() rather than on c itself.
            if (!CoursePalette.TryParse(c.Color, out _, out _) && oldColor.TryGetValue(c.Name, out var color))
            {
                var cc = c.Clone();
                cc.Color = color;
                withColor.Add(cc);
            }
            else withColor.Add(c);
        }
        // The fetched courses replace the whole old list.
        data.Courses = withColor;

        var extras = new System.Text.StringBuilder();

        // 节次表：只在用户还是默认那 6 节时换成教务的（用户自己排过的节次不动）。
        var standard = new[] { "第1-2节", "第3-4节", "第5-6节", "第7-8节", "第9-10节", "第11-12节" };
        var current = data.Slots.Select(s => s.Name).ToArray();
        // Requires the exact six default names in order. The school pattern also covers a null
        // school or an empty time map.
        if (data.Slots.Count == standard.Length && current.SequenceEqual(standard) && school is { Slot.Times.Count: > 0 })
        {
            // Sorted by the first number in each name, so "第9-10节" (9) comes before "第11-12节"
            // (11), where plain string order would not. An entry with fewer than two times gets
            // empty start and end times.
            data.Slots = school.Slot.Times
                .OrderBy(kv => SlotOrderOf(kv.Key))
                .Select(kv => new SlotItem
                {
                    Name = kv.Key,
                    StartTime = kv.Value is { Length: >= 2 } ? SchoolDate.NormalizeText(kv.Value[0]) : "",
                    EndTime = kv.Value is { Length: >= 2 } ? SchoolDate.NormalizeText(kv.Value[1]) : ""
                }).ToList();
            extras.Append($"，节次改为教务的 {data.Slots.Count} 节");
        }

        // 课里出现的节次名在节次表里还没有：补一行，时间按 slot.times 认得的填。
        var have = data.Slots.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        // Each course slot string is split on "、" with trimming, so "第1节、第2节" gives two names.
        // Duplicates are dropped and the new rows go after the existing ones in SlotOrderOf order.
        var extraSlots = courses.SelectMany(c => c.Slot.Split('、', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(n => !have.Contains(n)).Distinct().OrderBy(SlotOrderOf).ToList();
        if (extraSlots.Count > 0)
        {
            foreach (var name in extraSlots)
            {
                var startTime = "";
                var endTime = "";
                if (school != null && school.Slot.Times.TryGetValue(name, out var t) && t is { Length: >= 2 })
                {
                    startTime = SchoolDate.NormalizeText(t[0]);
                    endTime = SchoolDate.NormalizeText(t[1]);
                }
                data.Slots.Add(new SlotItem { Name = name, StartTime = startTime, EndTime = endTime });
            }
            extras.Append($"，补建 {extraSlots.Count} 个节次");
        }

        // 学期周数不够课里的最大周就抬一下（不会把 30 周的改成 20）。
        var maxWeek = courses.Count == 0 ? 0 : courses.Max(c => c.WeekEnd);
        var totalWeeks = Math.Clamp(maxWeek, 1, ScheduleConfig.TotalWeeksMax);
        if (totalWeeks > data.Config.TotalWeeks)
        {
            data.Config.TotalWeeks = totalWeeks;
            extras.Append($"，学期周数改为 {totalWeeks}");
        }
        return extras.ToString();
    }

    /// <summary>
    /// Counts whole calendar days between dates rather than elapsed hours, and a timestamp in the
    /// future falls into the "today" case. For example, three days ago gives "3 天前", and seven or
    /// more days shows the date.
    /// </summary>
    public static string LastSyncText(long unixMs)
    {
        if (unixMs <= 0) return "从未刷新";
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
        var day = (DateTime.Today - t.Date).Days;
        var clock = t.ToString("HH:mm");
        if (day <= 0) return "今天 " + clock;
        if (day == 1) return "昨天 " + clock;
        if (day < 7) return $"{day} 天前";
        return t.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Uses the first run of digits, so "第3-4节" gives 3. Names with no digits get int.MaxValue and
    /// sort last.
    /// </summary>
    public static int SlotOrderOf(string name)
    {
        var m = System.Text.RegularExpressions.Regex.Match(name, @"\d+");
        return m.Success && int.TryParse(m.Value, out var n) ? n : int.MaxValue;
    }
}
