/*
 * Builds a forgiving HTML tree from a string, queries it with a small space-separated CSS selector
 * subset, and defines the settings shapes for scraping schedule and exam pages. MiniHtml.Parse
 * reads the text once with a stack of open elements: the top of the stack receives text and new
 * nodes. Select walks the finished tree one selector step at a time. HNode.Text joins a node's
 * text with all its descendants' text, decodes entities and collapses whitespace. The remaining
 * classes only hold settings, and their Index properties turn an unset column number into -1.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace UniversitySchedule.Core;

/// <summary>
/// Each node keeps its own text apart from its children, so Text emits own text first and children
/// after, losing interleaving; for &lt;p&gt;a&lt;b&gt;b&lt;/b&gt;c&lt;/p&gt; the p's own text is
/// "ac" and Text returns "acb".
/// </summary>
public sealed class HNode(string tag)
{
    public string Tag { get; } = tag;
    public Dictionary<string, string> Attrs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<HNode> Children { get; } = [];
    private readonly StringBuilder _ownText = new();

    public void AddText(string text) => _ownText.Append(text);

    /// <summary>
    /// A missing attribute reads as "", so absent and empty look the same; Matches relies on this
    /// for [attr] selectors.
    /// </summary>
    public string Attr(string key) => Attrs.TryGetValue(key, out var v) ? v : "";

    public bool HasClass(string cls)
    {
        // Class tokens are split on whitespace and compared ordinally, so "Grid" does not match
        // class "grid".
        var classes = Attr("class").Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return classes.Contains(cls, StringComparer.Ordinal);
    }

    public string Text()
    {
        var sb = new StringBuilder();
        Walk(this, sb);
        // Entities are decoded after all text is joined, then whitespace runs become one space and
        // the ends are trimmed, so "  a\n\n b " gives "a b".
        return Regex.Replace(HtmlText.DecodeEntities(sb.ToString()), @"\s+", " ").Trim();
    }

    private static void Walk(HNode node, StringBuilder sb)
    {
        sb.Append(node._ownText);
        foreach (var child in node.Children) Walk(child, sb);
    }
}

public static class MiniHtml
{
    /// <summary>
    /// Void tags are never pushed on the stack, so an unclosed &lt;br&gt; or &lt;img&gt; cannot
    /// swallow the content that follows it.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(StringComparer.Ordinal)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link",
        "meta", "param", "source", "track", "wbr",
    };

    /// <summary>
    /// Key is the tag being opened; while the stack top's tag is in its set, that top is popped
    /// first. Opening &lt;td&gt; over an open &lt;td&gt; therefore makes the cells siblings, and
    /// opening &lt;tr&gt; pops an open td and then the previous tr.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> ImplicitClose = new(StringComparer.Ordinal)
    {
        ["tr"] = ["td", "th", "tr"], ["td"] = ["td", "th"], ["th"] = ["td", "th"],
        ["li"] = ["li"], ["p"] = ["p"], ["option"] = ["option"],
        ["tbody"] = ["td", "th", "tr"], ["thead"] = ["td", "th", "tr"],
    };

    /// <summary>
    /// Never throws on malformed markup: an unterminated comment, tag or script runs to the end of
    /// input and the tree built so far is returned.
    /// </summary>
    public static HNode Parse(string html)
    {
        var root = new HNode("#root");
        // stack[0] is the root and is never popped, because CloseTag stops at index 1 and implicit
        // closing requires Count > 1.
        var stack = new List<HNode> { root };
        var i = 0;
        var n = html.Length;
        while (i < n)
        {
            var lt = html.IndexOf('<', i);
            if (lt < 0)
            {
                if (i < n) stack[^1].AddText(html[i..]);
                break;
            }
            if (lt > i) stack[^1].AddText(html[i..lt]);
            // Comments are dropped up to "-->"; with no terminator the rest of the input is
            // dropped.
            if (html.AsSpan(lt).StartsWith("<!--", StringComparison.OrdinalIgnoreCase))
            {
                var e = html.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                i = e < 0 ? n : e + 3;
                continue;
            }
            // Doctype and processing instructions are skipped up to the next '>'.
            if (html.AsSpan(lt).StartsWith("<!", StringComparison.Ordinal) ||
                html.AsSpan(lt).StartsWith("<?", StringComparison.Ordinal))
            {
                var e = html.IndexOf('>', lt + 2);
                i = e < 0 ? n : e + 1;
                continue;
            }
            var p = lt + 1;
            // The end tag name is letters and digits only, and anything else up to '>' is ignored;
            // an end tag with no open match changes nothing.
            if (p < n && html[p] == '/')
            {
                p++;
                var name = new StringBuilder();
                while (p < n && char.IsLetterOrDigit(html[p])) name.Append(html[p++]);
                while (p < n && html[p] != '>') p++;
                CloseTag(stack, name.ToString().ToLowerInvariant());
                i = p + 1;
                continue;
            }
            var tb = new StringBuilder();
            while (p < n && (char.IsLetterOrDigit(html[p]) || html[p] == '!')) tb.Append(html[p++]);
            var tag = tb.ToString().ToLowerInvariant();
            // A '<' not followed by a name character, as in "a < b", is skipped and is not kept as
            // text.
            if (tag.Length == 0) { i = lt + 1; continue; }
            var node = new HNode(tag);
            var selfClosing = false;
            while (p < n)
            {
                while (p < n && char.IsWhiteSpace(html[p])) p++;
                if (p >= n || html[p] == '>') break;
                // A '/' between attributes ends attribute parsing and marks the tag self-closing;
                // a '/' inside a quoted or unquoted value is not affected.
                if (html[p] == '/') { selfClosing = true; p++; break; }
                var nameStart = p;
                while (p < n && !char.IsWhiteSpace(html[p]) && html[p] != '=' && html[p] != '>' && html[p] != '/') p++;
                var key = html[nameStart..p];
                while (p < n && char.IsWhiteSpace(html[p])) p++;
                var value = "";
                if (p < n && html[p] == '=')
                {
                    p++;
                    while (p < n && char.IsWhiteSpace(html[p])) p++;
                    // A quoted value may hold spaces and '>' and runs to the matching quote, or to
                    // the end of input if unterminated.
                    if (p < n && (html[p] == '"' || html[p] == '\''))
                    {
                        var quote = html[p];
                        p++;
                        var vs = p;
                        while (p < n && html[p] != quote) p++;
                        value = html[vs..p];
                        if (p < n) p++;
                    }
                    else
                    {
                        var vs = p;
                        while (p < n && !char.IsWhiteSpace(html[p]) && html[p] != '>') p++;
                        value = html[vs..p];
                    }
                }
                // A repeated attribute overwrites the earlier one, and an empty key is dropped;
                // values are stored decoded.
                if (key.Length > 0) node.Attrs[key.ToLowerInvariant()] = HtmlText.DecodeEntities(value);
            }
            if (p < n && html[p] == '>') p++;
            i = p;
            // The node is attached to its parent before deciding whether it stays open, so void
            // and self-closing tags still appear in the tree.
            stack[^1].Children.Add(node);
            // Script and style bodies are skipped, so those nodes never hold text. The end tag
            // must be exactly "</script>" or "</style>" (any case); otherwise the rest of the
            // input is skipped.
            if (tag == "script" || tag == "style")
            {
                var end = html.IndexOf("</" + tag + ">", i, StringComparison.OrdinalIgnoreCase);
                if (end < 0) i = n;
                else
                {
                    var gt = html.IndexOf('>', end);
                    i = gt < 0 ? n : gt + 1;
                }
                continue;
            }
            if (!selfClosing && !VoidTags.Contains(tag))
            {
                if (ImplicitClose.TryGetValue(tag, out var closes))
                    while (stack.Count > 1 && closes.Contains(stack[^1].Tag))
                        stack.RemoveAt(stack.Count - 1);
                stack.Add(node);
            }
        }
        return root;
    }

    /// <summary>
    /// Pops the nearest open element with this name and everything above it; with stack
    /// root,table,tr,td, "&lt;/tr&gt;" pops td and tr.
    /// </summary>
    private static void CloseTag(List<HNode> stack, string tag)
    {
        for (var j = stack.Count - 1; j >= 1; j--)
            if (stack[j].Tag == tag)
            {
                while (stack.Count - 1 >= j) stack.RemoveAt(stack.Count - 1);
                return;
            }
    }

    private sealed record Sel(string? Tag, List<string> Classes, string? Id, string? AttrKey, string? AttrVal);

    /// <summary>
    /// Only the descendant combinator is supported: each space-separated part is matched against
    /// descendants, not the nodes themselves, of every current node. "table.grid tr" first finds
    /// tables with class grid, then every tr anywhere beneath them.
    /// </summary>
    public static List<HNode> Select(HNode root, string css)
    {
        var parts = Regex.Split(css.Trim(), @"\s+").Where(p => p.Length > 0).ToList();
        if (parts.Count == 0) return [];
        var current = new List<HNode> { root };
        foreach (var part in parts)
        {
            var sel = ParseSelector(part);
            var next = new List<HNode>();
            foreach (var node in current) Collect(node, sel, next);
            current = next.Distinct().ToList(); // 嵌套的祖先会把同一后代收集多次
            // Once a step matches nothing, later steps cannot match either.
            if (current.Count == 0) break;
        }
        return current;
    }

    /// <summary>
    /// Returns the first match in document (preorder) order, or null.
    /// </summary>
    public static HNode? First(HNode root, string css) => Select(root, css).FirstOrDefault();

    /// <summary>
    /// Only direct children are taken, so cells of a nested table are not counted.
    /// </summary>
    public static List<HNode> Cells(HNode row) => row.Children.Where(c => c.Tag is "td" or "th").ToList();

    /// <summary>
    /// A part is an optional tag or '*', then any mix of .class, #id and [attr] or [attr=value].
    /// Only one attribute condition is kept, the last one. "td.a.b[data-x='1']" gives tag td,
    /// classes a and b, key data-x, value 1.
    /// </summary>
    private static Sel ParseSelector(string part)
    {
        var s = part;
        string? tag = null;
        var m = Regex.Match(s, @"^[a-zA-Z0-9*]+");
        if (m.Success)
        {
            var t = m.Value.ToLowerInvariant();
            if (t != "*") tag = t;
            s = s[m.Value.Length..];
        }
        var classes = new List<string>();
        string? id = null, attrKey = null, attrVal = null;
        var j = 0;
        while (j < s.Length)
        {
            var c = s[j];
            int k;
            switch (c)
            {
                case '.':
                    // A class or id name runs to the next '.', '#', '[' or the end; IndexOfAny
                    // returns s.Length when none follows.
                    k = IndexOfAny(s, j + 1, '.', '#', '[');
                    classes.Add(s[(j + 1)..k]);
                    j = k;
                    break;
                case '#':
                    k = IndexOfAny(s, j + 1, '.', '#', '[');
                    id = s[(j + 1)..k];
                    j = k;
                    break;
                case '[':
                    var close = s.IndexOf(']', j);
                    // Without a closing ']' the rest of the part becomes the attribute body.
                    var body = close < 0 ? s[(j + 1)..] : s[(j + 1)..close];
                    j = close < 0 ? s.Length : close + 1;
                    var eq = body.IndexOf('=');
                    if (eq < 0) attrKey = body.Trim().ToLowerInvariant();
                    else
                    {
                        attrKey = body[..eq].Trim().ToLowerInvariant();
                        // Surrounding quotes are trimmed; the value is later compared exactly, so
                        // case matters.
                        attrVal = body[(eq + 1)..].Trim().Trim('"', '\'');
                    }
                    break;
                default:
                    j++;
                    break;
            }
        }
        return new Sel(tag, classes, id, attrKey, attrVal);
    }

    private static int IndexOfAny(string s, int from, params char[] chars)
    {
        for (var i = from; i < s.Length; i++) if (chars.Contains(s[i])) return i;
        return s.Length;
    }

    /// <summary>
    /// Preorder walk over all descendants; the starting node itself is never tested.
    /// </summary>
    private static void Collect(HNode node, Sel sel, List<HNode> output)
    {
        foreach (var child in node.Children)
        {
            if (Matches(child, sel)) output.Add(child);
            Collect(child, sel, output);
        }
    }

    /// <summary>
    /// Every condition must hold. A bare [attr] needs a non-empty value, so an attribute present
    /// but empty does not match.
    /// </summary>
    private static bool Matches(HNode node, Sel sel)
    {
        if (sel.Tag is not null && node.Tag != sel.Tag) return false;
        if (sel.Id is not null && node.Attr("id") != sel.Id) return false;
        foreach (var cls in sel.Classes) if (!node.HasClass(cls)) return false;
        if (sel.AttrKey is not null)
        {
            var v = node.Attr(sel.AttrKey);
            if (sel.AttrVal is not null && v != sel.AttrVal) return false;
            if (sel.AttrVal is null && v.Length == 0) return false;
        }
        return true;
    }
}

/// <summary>HTML 实体转文字：命名实体与十进制、十六进制数字实体。</summary>
public static class HtmlText
{
    public static string DecodeEntities(string text) => System.Net.WebUtility.HtmlDecode(text);
}

/// <summary>抓取步骤：请求一个页面，可用 save 里的正则存下值给后面的步骤和登录表单用。</summary>
public sealed class JwStep
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string Method { get; set; } = "GET";
    public Dictionary<string, string> Params { get; set; } = new();
    public Dictionary<string, string> Headers { get; set; } = new();
    public List<JwSave> Save { get; set; } = new();
}

/// <summary>登录表单；fields 里可写 {user}、{pass}、{captcha} 和步骤存下的 {名字}。</summary>
public sealed class JwLogin
{
    public string Url { get; set; } = "";
    public string Method { get; set; } = "POST";
    public Dictionary<string, string> Fields { get; set; } = new();
    public Dictionary<string, string> Headers { get; set; } = new();
    /// <summary>登录返回页里出现这些字就算失败。</summary>
    public List<string> FailText { get; set; } = new();
    /// <summary>登录后停在含这些片段的地址就算失败。</summary>
    public List<string> FailUrl { get; set; } = new();
    /// <summary>登录后抓到的课表、考试页里出现这些字（或地址片段），说明会话没生效。</summary>
    public List<string> VerifyFailText { get; set; } = new();
    public List<string> VerifyFailUrl { get; set; } = new();
}

public sealed class JwSave
{
    public string Name { get; set; } = "";
    public string Regex { get; set; } = "";
    /// <summary>
    /// Defaults to 1, the first capturing group; 0 would be the whole match.
    /// </summary>
    public int Group { get; set; } = 1;
}

public sealed class JwCaptcha
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
}

public sealed class JwCourseCells
{
    public int? Name { get; set; }
    public int? Teacher { get; set; }
    public int? Code { get; set; }
    public int? Credit { get; set; }
    public int? Type { get; set; }
    public int? Exam { get; set; }
    public int? ExamType { get; set; }
    /// <summary>
    /// The Index properties give -1 when a column number is unset, so callers can test a plain int.
    /// </summary>
    public int NameIndex => Name ?? -1;
    public int TeacherIndex => Teacher ?? -1;
    public int CodeIndex => Code ?? -1;
    public int CreditIndex => Credit ?? -1;
    public int TypeIndex => Type ?? -1;
    public int ExamIndex => Exam ?? -1;
    public int ExamTypeIndex => ExamType ?? -1;
}

public sealed class JwSessionSpec
{
    public int? Cell { get; set; }
    public int? Weeks { get; set; }
    public int? Day { get; set; }
    public int? Period { get; set; }
    public int? Room { get; set; }
    /// <summary>
    /// Defaults to "tr"; JwParseSpec.Row defaults to "".
    /// </summary>
    public string Row { get; set; } = "tr";
    public int CellIndex => Cell ?? -1;
    public int WeeksIndex => Weeks ?? -1;
    public int DayIndex => Day ?? -1;
    public int PeriodIndex => Period ?? -1;
    public int RoomIndex => Room ?? -1;
}

public sealed class JwParseSpec
{
    public string Mode { get; set; } = "html";
    public string Target { get; set; } = "";
    public string Root { get; set; } = "";
    public string Row { get; set; } = "";
    public JwCourseCells Course { get; set; } = new();
    public JwSessionSpec Session { get; set; } = new();
    public string Regex { get; set; } = "";
    public Dictionary<string, int> Groups { get; set; } = new();
}

public sealed class JwExamCells
{
    public int? Course { get; set; }
    public int? Room { get; set; }
    public int? Time { get; set; }
    public int CourseIndex => Course ?? -1;
    public int RoomIndex => Room ?? -1;
    public int TimeIndex => Time ?? -1;
}

public sealed class JwExamSpec
{
    public string Url { get; set; } = "";
    public string Method { get; set; } = "GET";
    public Dictionary<string, string> Params { get; set; } = new();
    /// <summary>
    /// Empty by default.
    /// </summary>
    public string Charset { get; set; } = "";
    public string Mode { get; set; } = "html";
    public string Root { get; set; } = "";
    public string Row { get; set; } = "tr";
    public JwExamCells Cells { get; set; } = new();
    public string Regex { get; set; } = "";
    public Dictionary<string, int> Groups { get; set; } = new();
}

public sealed class JwSlotSpec
{
    /// <summary>
    /// The default name template holds a {n} placeholder; Join defaults to "、".
    /// </summary>
    public string NameTemplate { get; set; } = "第{n}节";
    public string Join { get; set; } = "、";
    public Dictionary<string, string[]> Times { get; set; } = new();
}
