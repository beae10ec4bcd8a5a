/*
 * Describes one school's timetable-site adapter as an object bound to JSON: connection settings,
 * captcha and login, ordered fetch steps, rules for parsing courses and exams, and slot naming.
 * FromJson reads it with lenient options, sets the origin from its argument, then runs Normalize.
 * Normalize swaps missing sections and blank strings for defaults, so later code can read nested
 * members without null checks. TargetStep, HasExam and DisplayName are views computed from the
 * normalized data. They and Origin are kept out of the JSON.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UniversitySchedule.Core;

public sealed class JwSchool
{
    public int Schema { get; set; } = 1;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>教务站的根地址，结尾带不带斜杠都行。</summary>
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// Normalize trims this value and puts back "GBK" if the file leaves it blank.
    /// </summary>
    public string Charset { get; set; } = "GBK";
    /// <summary>
    /// Timeout in milliseconds. Normalize resets zero or a negative value to 15000.
    /// </summary>
    public int TimeoutMs { get; set; } = 15000;

    public JwCaptcha Captcha { get; set; } = new();
    public JwLogin Login { get; set; } = new();
    public List<JwStep> Steps { get; set; } = new();
    public JwParseSpec Parse { get; set; } = new();
    public JwExamSpec Exam { get; set; } = new();
    public JwSlotSpec Slot { get; set; } = new();
    public string Note { get; set; } = "";

    /// <summary>取 parse.target 指定的步骤；没指定或找不到时用第一步。</summary>
    public JwStep TargetStep() => Steps.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Id) && s.Id == Parse.Target)
        ?? Steps.FirstOrDefault();

    /// <summary>考试是可选的，配置里没有考试页地址就算没有。</summary>
    [JsonIgnore]
    public bool HasExam => !string.IsNullOrWhiteSpace(Exam.Url);

    /// <summary>
    /// Falls back to Id when Name is blank. For example, Name "" with Id "abc" shows "abc".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Id : Name;

    /// <summary>
    /// JsonIgnore means a file can't set this. FromJson assigns it from its origin argument.
    /// </summary>
    [JsonIgnore]
    public string Origin { get; set; } = "builtin"; // "builtin" | "external"

    /// <summary>读进来的适配文件不一定齐全；这里补上默认值，后面的流程就能少做空判断。</summary>
    public void Normalize()
    {
        // Normalize only fills gaps and never overwrites a non-blank value, so calling it again
        // changes nothing.
        Charset = string.IsNullOrWhiteSpace(Charset) ? "GBK" : Charset.Trim();
        if (TimeoutMs <= 0) TimeoutMs = 15000;
        Captcha ??= new JwCaptcha();
        Login ??= new JwLogin();
        Steps ??= new List<JwStep>();
        Parse ??= new JwParseSpec();
        Exam ??= new JwExamSpec();
        Slot ??= new JwSlotSpec();
        // "{n}" is the placeholder in the slot-name template. The default join "、" is the same
        // separator JwSync.Apply splits course slot strings on.
        if (string.IsNullOrWhiteSpace(Slot.NameTemplate)) Slot.NameTemplate = "第{n}节";
        if (string.IsNullOrWhiteSpace(Slot.Join)) Slot.Join = "、";
        Slot.Times ??= new Dictionary<string, string[]>();

        // Every step gets non-null collections and defaults to GET. Login below defaults to POST
        // instead.
        foreach (var s in Steps)
        {
            s.Params ??= new Dictionary<string, string>();
            s.Headers ??= new Dictionary<string, string>();
            s.Save ??= new List<JwSave>();
            if (string.IsNullOrWhiteSpace(s.Method)) s.Method = "GET";
        }
        Login.Fields ??= new Dictionary<string, string>();
        Login.Headers ??= new Dictionary<string, string>();
        Login.FailText ??= new();
        Login.FailUrl ??= new();
        Login.VerifyFailText ??= new();
        Login.VerifyFailUrl ??= new();
        if (string.IsNullOrWhiteSpace(Login.Method)) Login.Method = "POST";

        // The course table's root and row selectors default to empty strings, while the exam row
        // further down defaults to "tr".
        Parse.Root ??= "";
        Parse.Row ??= "";
        Parse.Course ??= new JwCourseCells();
        Parse.Session ??= new JwSessionSpec();
        Parse.Groups ??= new Dictionary<string, int>();
        if (string.IsNullOrWhiteSpace(Parse.Mode)) Parse.Mode = "html";

        Exam.Params ??= new Dictionary<string, string>();
        Exam.Cells ??= new JwExamCells();
        Exam.Groups ??= new Dictionary<string, int>();
        if (string.IsNullOrWhiteSpace(Exam.Method)) Exam.Method = "GET";
        if (string.IsNullOrWhiteSpace(Exam.Mode)) Exam.Mode = "html";
        if (string.IsNullOrWhiteSpace(Exam.Row)) Exam.Row = "tr";
    }

    /// <summary>
    /// Returns null when deserialization throws or the text is the JSON literal null. Callers treat
    /// null as an unusable file.
    /// </summary>
    public static JwSchool? FromJson(string text, string origin)
    {
        try
        {
            var opt = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true,
                ReadCommentHandling = JsonCommentHandling.Skip,
                // 数字字段也接受写成字符串的形式。
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            };
            var s = JsonSerializer.Deserialize<JwSchool>(text, opt);
            if (s == null) return null;
            // Origin is set before Normalize, which never touches it.
            s.Origin = origin;
            s.Normalize();
            return s;
        }
        catch
        {
            return null;
        }
    }
}
