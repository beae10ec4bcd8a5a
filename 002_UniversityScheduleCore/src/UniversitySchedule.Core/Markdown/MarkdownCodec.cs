/*
 * Converts AppData to and from a Markdown document of pipe tables so a schedule can be exported,
 * edited by hand and imported again. Export writes a settings table, a slot table, an exam table
 * when there are exams, and a course table, each under a fixed "## " heading. Import reads the
 * text line by line and remembers the current heading. It skips separator and header rows and
 * passes every other table row to the parser for that section. The column order Export writes must
 * match the cell indices the Parse methods read, and IsHeader must recognise the header rows
 * Export writes. Import does not throw on bad rows: it adds a message with the line number to
 * result.Errors, then fills in default slots and normalizes the data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UniversitySchedule.Core;

public static class MarkdownCodec
{
    public static string Export(AppData data)
    {
        var sb = new StringBuilder();
        var cfg = data.Config;

        sb.AppendLine("# 大学课程表 — 完整数据");
        sb.AppendLine("<!-- 此文件可手动编辑后导入 App -->");
        sb.AppendLine();

        sb.AppendLine("## 学期设置");
        sb.AppendLine("| 本学期周数 | 学期开始日期 | 学校 | 专业 |");
        sb.AppendLine("|--------|-------------|------|------|");
        // StartDate is written exactly as stored; on import ParseSettings checks it with
        // WeekMath.TryParseDate.
        sb.AppendLine($"| {cfg.TotalWeeks} | {cfg.StartDate} | {Cell(cfg.School)} | {Cell(cfg.Major)} |");
        sb.AppendLine();

        sb.AppendLine("## 时间表");
        sb.AppendLine("| 名称 | 开始时间 | 结束时间 |");
        sb.AppendLine("|------|----------|----------|");
        foreach (var s in data.Slots)
            sb.AppendLine($"| {Cell(s.Name)} | {Cell(s.StartTime)} | {Cell(s.EndTime)} |");
        sb.AppendLine();

        // The exam table is left out when there are no exams, so Import sets HasExamsSection only
        // when the heading is present, even if the table has no rows.
        if (data.Exams.Count > 0)
        {
            sb.AppendLine("## 考试");
            sb.AppendLine("| 课程 | 教室 | 时间 |");
            sb.AppendLine("|------|------|------|");
            foreach (var e in data.Exams)
                sb.AppendLine($"| {Cell(e.Course)} | {Cell(e.Room)} | {Cell(e.Time)} |");
            sb.AppendLine();
        }

        sb.AppendLine("## 课程");
        sb.AppendLine("| 课程名 | 教师 | 教室 | 星期 | 时间段 | 起始周 | 结束周 | 类型 | 学分 | 考核 | 开课单位 | 颜色 | 考试类型 |");
        sb.AppendLine("|--------|------|------|------|--------|--------|--------|------|------|------|----------|------|------|");
        foreach (var c in data.Courses)
        {
            // Column positions 0–12 here are the indices ParseCourse reads. Credit is formatted
            // with the invariant culture so a value like 2.5 is always written with a dot, which
            // the invariant-culture parse on import reads back as 2.5.
            sb.AppendLine(
                $"| {Cell(c.Name)} | {Cell(c.Teacher)} | {Cell(c.Room)} | {c.Day} | {Cell(c.Slot)} | {c.WeekStart} | {c.WeekEnd} | {Cell(c.Type)} | {c.Credit.ToString(CultureInfo.InvariantCulture)} | {Cell(c.Exam)} | {Cell(c.Unit)} | {Cell(c.Color)} | {Cell(c.ExamType)} |");
        }

        return sb.ToString();
    }

    public static MarkdownParseResult Import(string text)
    {
        var result = new MarkdownParseResult();
        var data = result.Data;
        // Data starts as whatever MarkdownParseResult creates. These lists are emptied so that
        // only parsed rows remain. Config is not reset, so any settings cell that fails to parse
        // keeps its initial value.
        data.Slots.Clear();
        data.Courses.Clear();
        data.Exams.Clear();

        // The section stays empty until the first "## " heading, so table rows above any heading
        // match no branch below and are ignored.
        var section = "";
        var lineNo = 0;

        // CRLF is replaced before lone CR so each break counts once. lineNo counts every physical
        // line, blanks included, so the numbers in error messages match the line numbers an editor
        // shows.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            lineNo++;
            var line = raw.Trim();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                section = line[3..].Trim();
                // This is a prefix match, so a longer heading that starts with 考试 also marks the
                // exam section.
                if (section.StartsWith("考试", StringComparison.Ordinal))
                    result.HasExamsSection = true;
                continue;
            }

            // Only table rows carry data; the title, HTML comments and blank lines are skipped
            // here.
            if (!line.StartsWith('|')) continue;

            var cells = SplitCells(line);
            if (cells.Count == 0) continue;
            if (IsSeparator(cells)) continue;
            if (IsHeader(cells)) continue;

            // Headings are matched by prefix in this order. The settings section accepts either
            // 学期设置 or 总体信息.
            if (section.StartsWith("学期设置", StringComparison.Ordinal) ||
                section.StartsWith("总体信息", StringComparison.Ordinal))
                ParseSettings(cells, data.Config, result.Errors, lineNo);
            else if (section.StartsWith("时间表", StringComparison.Ordinal))
                ParseSlot(cells, data.Slots, result.Errors, lineNo);
            else if (section.StartsWith("考试", StringComparison.Ordinal))
                ParseExam(cells, data.Exams, result.Errors, lineNo);
            else if (section.StartsWith("课程", StringComparison.Ordinal))
                ParseCourse(cells, data.Courses, result.Errors, lineNo);
        }

        // If no slot rows were parsed, the six default slots are used. Normalize then clamps each
        // course's weeks to the TotalWeeks just read from the settings row.
        if (data.Slots.Count == 0)
            data.Slots = Defaults.CreateSlots();
        data.Normalize();
        return result;
    }

    /// <summary>
    /// A row with fewer than four cells is ignored and no error is added. Weeks are clamped, so 60
    /// becomes 52 and 0 becomes 1. An unparsable date keeps the previous StartDate and adds an
    /// error; School and Major are taken as they are, even when empty.
    /// </summary>
    private static void ParseSettings(List<string> cells, ScheduleConfig cfg, List<string> errors, int lineNo)
    {
        if (cells.Count < 4) return;
        if (int.TryParse(cells[0], out var weeks))
            cfg.TotalWeeks = Math.Clamp(weeks, 1, ScheduleConfig.TotalWeeksMax);
        else
            errors.Add($"第 {lineNo} 行：周数「{cells[0]}」不是数字");
        if (WeekMath.TryParseDate(cells[1], out _))
            cfg.StartDate = cells[1].Trim();
        else
            errors.Add($"第 {lineNo} 行：开始日期「{cells[1]}」格式应为 yyyy-MM-dd");
        cfg.School = cells[2];
        cfg.Major = cells[3];
    }

    private static void ParseSlot(List<string> cells, List<SlotItem> slots, List<string> errors, int lineNo)
    {
        // A slot row with fewer than three cells or a blank name is dropped without an error.
        // Times are stored after NormalizeTime.
        if (cells.Count < 3 || string.IsNullOrWhiteSpace(cells[0])) return;
        slots.Add(new SlotItem
        {
            Name = cells[0],
            StartTime = NormalizeTime(cells[1]),
            EndTime = NormalizeTime(cells[2]),
        });
    }

    private static void ParseExam(List<string> cells, List<ExamItem> exams, List<string> errors, int lineNo)
    {
        if (cells.Count < 3 || string.IsNullOrWhiteSpace(cells[0])) return;
        exams.Add(new ExamItem { Course = cells[0], Room = cells[1], Time = cells[2] });
    }

    /// <summary>
    /// A row needs at least seven cells, up to the week-end column. Columns 7–12 are optional and
    /// fall back to the defaults shown. A non-numeric or out-of-range Day, or non-numeric weeks,
    /// rejects the whole row with an error.
    /// </summary>
    private static void ParseCourse(List<string> cells, List<Course> courses, List<string> errors, int lineNo)
    {
        if (cells.Count < 7 || string.IsNullOrWhiteSpace(cells[0])) return;

        var course = new Course
        {
            Name = cells[0],
            Teacher = CellAt(cells, 1),
            Room = CellAt(cells, 2),
            Slot = CellAt(cells, 4),
            Type = CellAt(cells, 7) is { Length: > 0 } t ? t : "必修",
            Exam = CellAt(cells, 9) is { Length: > 0 } e ? e : "考查",
            Unit = CellAt(cells, 10),
            Color = CellAt(cells, 11) is { Length: > 0 } col ? col : "auto",
            ExamType = CellAt(cells, 12),
        };

        if (!int.TryParse(cells[3], out var day) || day is < 1 or > 7)
        {
            errors.Add($"第 {lineNo} 行：星期「{cells[3]}」无效（应为 1-7）");
            return;
        }
        course.Day = day;

        if (!int.TryParse(cells[5], out var ws) || !int.TryParse(cells[6], out var we))
        {
            errors.Add($"第 {lineNo} 行：周次「{cells[5]}-{cells[6]}」无效");
            return;
        }
        // Week start is raised to at least 1 and week end to at least the start: 0 and -3 give
        // 1–1, and 5 and 3 give 5–5. The upper limit is applied later by Normalize.
        course.WeekStart = Math.Max(1, ws);
        course.WeekEnd = Math.Max(course.WeekStart, we);

        // If the credit is missing or cannot be parsed, the course keeps the default Credit from
        // Course.
        if (cells.Count > 8 && double.TryParse(cells[8], NumberStyles.Any, CultureInfo.InvariantCulture, out var credit))
            course.Credit = credit;

        // A blank slot is given the name of the first default slot.
        if (string.IsNullOrWhiteSpace(course.Slot))
            course.Slot = "第1-2节";

        courses.Add(course);
    }

    /// <summary>
    /// Returns "" for a column past the end of a short row, which lets the optional trailing
    /// columns be left out.
    /// </summary>
    private static string CellAt(List<string> cells, int index)
        => index < cells.Count ? cells[index] : "";

    /// <summary>
    /// Removes one leading and one trailing bar, then splits and trims: "| a |  b |" gives ["a",
    /// "b"]. Empty inner cells are kept as "" so column positions do not shift.
    /// </summary>
    private static List<string> SplitCells(string line)
    {
        var work = line.Trim();
        if (work.StartsWith('|')) work = work[1..];
        if (work.EndsWith('|')) work = work[..^1];
        return work.Split('|').Select(x => x.Trim()).ToList();
    }

    /// <summary>
    /// Every cell must be non-empty and contain only dashes, colons or spaces, such as "---" or
    /// ":--:". A row with any empty cell is treated as data.
    /// </summary>
    private static bool IsSeparator(List<string> cells)
        => cells.All(c => c.Length > 0 && c.All(ch => ch == '-' || ch == ':' || ch == ' '));

    /// <summary>
    /// Recognises the four header rows Export writes. Any data row whose first cells pass the same
    /// test is skipped as well.
    /// </summary>
    private static bool IsHeader(List<string> cells)
    {
        var first = cells[0];
        if (first.Contains("本学期周数", StringComparison.Ordinal)) return true;
        if (first == "名称" && cells.Any(c => c.Contains("开始时间", StringComparison.Ordinal))) return true;
        if (first == "课程" && cells.Count > 1 && cells[1] == "教室") return true;
        if (first.Contains("课程名", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// An ASCII bar is swapped for a fullwidth bar so a value cannot split the row, and newlines
    /// become spaces so the row stays on one line. Import does not swap the bar back, so after a
    /// round trip the value keeps the fullwidth bar.
    /// </summary>
    private static string Cell(string value) =>
        (value ?? "").Replace("|", "｜").Replace("\r", "").Replace("\n", " ").Trim();

    /// <summary>
    /// Converts fullwidth digits and the fullwidth colon to ASCII, so "０８：００" becomes "08:00".
    /// Other characters pass through unchanged; blank input gives "".
    /// </summary>
    private static string NormalizeTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
            sb.Append(ch >= '０' && ch <= '９' ? (char)(ch - '０' + '0') : ch == '：' ? ':' : ch);
        return sb.ToString();
    }
}
