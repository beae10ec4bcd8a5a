// 替身（stand-in）：学校教务系统（JW）服务器的小型可用替代品。学校的教务站在这里连不上，
// 测试在 127.0.0.1 的指定端口上启动它，把适配文件的 baseUrl 指过来。它按给定的账号、课程和考试
// 现做页面，页面形状与 001_UniversityScheduleWin/Assets/jw/example.json 对应：
//   GET  login.do   登录页（隐藏令牌 token，每次刷新；?error=… 时显示失败原因）
//   GET  captcha.do 验证码图片（BMP），验证码记在会话里，取过图的会话登录时要填 yzm
//   POST login.do   核对学号 user、密码 pwd、令牌 token（和验证码），成功在会话里记下登录
//   GET  kb.do      课表，只给已登录会话；未登录转回 login.do
//   GET  ks.do      考试安排，同上；全站 GBK，只有考试页是 UTF-8
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using UniversitySchedule.Core;

namespace UniversitySchedule.Stubs;

public sealed record StubSession(int WeekStart, int WeekEnd, int Day, int FirstPeriod, int LastPeriod, string Room);

public sealed record StubCourse(string Name, string Teacher, double Credit, string Type, string Exam, params StubSession[] Sessions);

public sealed class JwStubServer : IDisposable
{
    private sealed class Session
    {
        public string Token = "";
        public bool CaptchaShown;
        public string? User;
    }

    private static readonly Encoding Gbk;
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly string _user, _pass, _captcha;
    private readonly IReadOnlyList<StubCourse> _courses;
    private readonly IReadOnlyList<ExamItem> _exams;

    static JwStubServer()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gbk = Encoding.GetEncoding("GBK");
    }

    /// <summary>captcha 为空时随机出 4 位数字。</summary>
    public JwStubServer(int port, string user, string pass, IEnumerable<StubCourse> courses, IEnumerable<ExamItem> exams, string captcha = "")
    {
        _user = user;
        _pass = pass;
        _courses = courses.ToList();
        _exams = exams.ToList();
        _captcha = captcha.Length > 0 ? captcha : RandomNumberGenerator.GetInt32(1000, 10000).ToString();
        BaseUrl = $"http://127.0.0.1:{port}/jw/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Handle(ctx); }
            catch (Exception) { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        var session = SessionOf(req, resp);
        var path = req.Url!.AbsolutePath;
        switch (path)
        {
            case "/jw/login.do" when req.HttpMethod == "POST":
                using (var reader = new StreamReader(req.InputStream, Encoding.ASCII))
                    Login(resp, session, HttpUtility.ParseQueryString(reader.ReadToEnd(), Gbk));
                break;
            case "/jw/login.do":
                session.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                var error = req.QueryString["error"] switch
                {
                    "pwd" => "用户名或密码错误",
                    "yzm" => "验证码错误",
                    "token" => "页面已过期，请刷新后重试",
                    _ => "",
                };
                Write(resp, $"<html><body><form method=\"post\" action=\"login.do\"><p class=\"err\">{error}</p>" +
                            $"<input type=\"hidden\" name=\"token\" value=\"{session.Token}\">" +
                            "<input name=\"user\"><input name=\"pwd\" type=\"password\"></form></body></html>", Gbk);
                break;
            case "/jw/captcha.do":
                session.CaptchaShown = true;
                resp.ContentType = "image/bmp";
                var image = CaptchaBitmap(_captcha);
                resp.OutputStream.Write(image, 0, image.Length);
                break;
            case "/jw/main.do" or "/jw/kb.do" or "/jw/ks.do" when session.User is null:
                resp.Redirect(BaseUrl + "login.do");
                break;
            case "/jw/main.do":
                Write(resp, $"<html><body>欢迎，{WebUtility.HtmlEncode(session.User)}</body></html>", Gbk);
                break;
            case "/jw/kb.do":
                Write(resp, TimetablePage(), Gbk);
                break;
            case "/jw/ks.do":
                Write(resp, ExamPage(), Encoding.UTF8);
                break;
            default:
                resp.StatusCode = 404;
                break;
        }
    }

    private Session SessionOf(HttpListenerRequest req, HttpListenerResponse resp)
    {
        var id = req.Cookies["JSESSIONID"]?.Value;
        if (id is not null && _sessions.TryGetValue(id, out var known)) return known;
        id = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        resp.AppendHeader("Set-Cookie", $"JSESSIONID={id}; Path=/");
        return _sessions[id] = new Session();
    }

    private void Login(HttpListenerResponse resp, Session session, System.Collections.Specialized.NameValueCollection form)
    {
        string? error = null;
        if (session.Token.Length == 0 || form["token"] != session.Token) error = "token";
        else if (session.CaptchaShown && form["yzm"] != _captcha) error = "yzm";
        else if (form["user"] != _user || form["pwd"] != _pass) error = "pwd";
        session.Token = "";
        if (error is null) session.User = _user;
        resp.Redirect(BaseUrl + (error is null ? "main.do" : "login.do?error=" + error));
    }

    private static void Write(HttpListenerResponse resp, string html, Encoding encoding)
    {
        resp.ContentType = "text/html; charset=" + encoding.WebName;
        var bytes = encoding.GetBytes(html);
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string Range(int from, int to, string unit) => from == to ? $"{from}{unit}" : $"{from}-{to}{unit}";

    private string TimetablePage()
    {
        var sb = new StringBuilder("<html><head><meta charset=\"GBK\"><title>学生课表</title></head><body><table id=\"kb\">");
        sb.Append("<tr><th>课程</th><th>教师</th><th>学分</th><th>类别</th><th>考核</th><th>上课时间</th></tr>");
        foreach (var c in _courses)
        {
            sb.Append("<tr class=\"kc\">");
            foreach (var cell in new[] { c.Name, c.Teacher, c.Credit.ToString(System.Globalization.CultureInfo.InvariantCulture), c.Type, c.Exam })
                sb.Append("<td>").Append(WebUtility.HtmlEncode(cell)).Append("</td>");
            sb.Append("<td>");
            foreach (var s in c.Sessions)
                sb.Append("<div class=\"sj\"><span>").Append(Range(s.WeekStart, s.WeekEnd, "周"))
                  .Append("</span><span>星期").Append("一二三四五六日"[s.Day - 1])
                  .Append("</span><span>").Append(Range(s.FirstPeriod, s.LastPeriod, "节"))
                  .Append("</span><span>").Append(WebUtility.HtmlEncode(s.Room)).Append("</span></div>");
            sb.Append("</td></tr>");
        }
        return sb.Append("</table></body></html>").ToString();
    }

    private string ExamPage()
    {
        var sb = new StringBuilder("<html><body><table id=\"ks\"><tr><th>课程</th><th>时间</th><th>考场</th></tr>");
        foreach (var e in _exams)
            sb.Append("<tr><td>").Append(WebUtility.HtmlEncode(e.Course)).Append("</td><td>").Append(WebUtility.HtmlEncode(e.Time))
              .Append("</td><td>").Append(WebUtility.HtmlEncode(e.Room)).Append("</td></tr>");
        return sb.Append("</table></body></html>").ToString();
    }

    // 3×5 点阵数字，每位 15 bit，自左上起逐行。
    private static readonly int[] Digits = [0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF];

    /// <summary>把验证码数字画成 24 位 BMP：白底黑字，每个点放大成 4×4。</summary>
    private static byte[] CaptchaBitmap(string code)
    {
        const int scale = 4, pad = 4;
        int width = code.Length * 4 * scale + pad, height = 5 * scale + 2 * pad, stride = (width * 3 + 3) & ~3;
        var pixels = new byte[stride * height];
        Array.Fill(pixels, (byte)0xFF);
        for (var i = 0; i < code.Length; i++)
            for (var y = 0; y < 5 * scale; y++)
                for (var x = 0; x < 3 * scale; x++)
                {
                    if ((Digits[code[i] - '0'] >> (14 - (y / scale * 3 + x / scale)) & 1) == 0) continue;
                    var px = pad + i * 4 * scale + x;
                    var row = height - 1 - (pad + y); // BMP 自下而上
                    pixels.AsSpan(row * stride + px * 3, 3).Clear();
                }
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("BM"u8);
        w.Write(54 + pixels.Length);
        w.Write(0);
        w.Write(54);
        w.Write(40);
        w.Write(width);
        w.Write(height);
        w.Write((short)1);
        w.Write((short)24);
        w.Write(0);
        w.Write(pixels.Length);
        w.Write(2835);
        w.Write(2835);
        w.Write(0);
        w.Write(0);
        w.Write(pixels);
        return ms.ToArray();
    }
}
