/*
 * Maps a course's color setting to background and foreground hex colors. Resolve uses TryParse for
 * a custom "bg,fg" pair and otherwise cycles through the fixed Swatches list by index.
 * ReadableForeground separately picks dark or white text for any six-digit background from its
 * luminance.
 */
using System.Linq;

namespace UniversitySchedule.Core;

public readonly record struct CourseSwatch(string HexBg, string HexFg, string Name);

public static class CoursePalette
{
    public static readonly IReadOnlyList<CourseSwatch> Swatches =
    [
        new("#FF5252", "#FFFFFF", "红"),
        new("#FF9100", "#FFFFFF", "橙"),
        new("#FFD54F", "#000000", "黄"),
        new("#66BB6A", "#FFFFFF", "绿"),
        new("#26C6DA", "#FFFFFF", "青"),
        new("#29B6F6", "#FFFFFF", "蓝"),
        new("#AB47BC", "#FFFFFF", "紫"),
        new("#EC407A", "#FFFFFF", "玫红"),
        new("#B2FF59", "#000000", "荧绿"),
        new("#26A69A", "#FFFFFF", "蓝绿"),
    ];

    /// <summary>
    /// Accepts exactly two comma-separated six-digit hex values, each with an optional leading '#'.
    /// Blank input or "auto" returns false and leaves both outs empty. For example, " ff5252 ,
    /// #ffffff" gives "#FF5252" and "#FFFFFF".
    /// </summary>
    public static bool TryParse(string? color, out string bg, out string fg)
    {
        bg = fg = "";
        if (string.IsNullOrWhiteSpace(color) || color.Equals("auto", StringComparison.OrdinalIgnoreCase)) return false;
        var parts = color.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !IsHex(parts[0]) || !IsHex(parts[1])) return false;
        bg = NormalizeHex(parts[0]);
        fg = NormalizeHex(parts[1]);
        return true;
    }

    public static CourseSwatch Resolve(string? courseName, string? color, int index = 0)
    {
        if (TryParse(color, out var bg, out var fg)) return new CourseSwatch(bg, fg, "自定义");
        // Falls back to the palette by index modulo its length, so index 13 with ten swatches
        // picks Swatches[3].
        return Swatches[Math.Abs(index) % Swatches.Count];
    }

    public static string ReadableForeground(string? hexBg)
    {
        if (!TryParseHex(hexBg, out var r, out var g, out var b))
            return "#FFFFFF";

        static double Linear(byte c)
        {
            var x = c / 255.0;
            return x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        // This is the contrast ratio of white text against the background. White is kept down to a
        // ratio of 1.85, which is luminance up to about 0.518, so a white background (ratio 1.0)
        // gets #1A1A1A.
        var white = 1.05 / (luminance + 0.05);
        return white >= 1.85 ? "#FFFFFF" : "#1A1A1A";
    }

    private static bool TryParseHex(string? hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        var s = (hex ?? "").Trim().TrimStart('#');
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return false;
        r = Convert.ToByte(s[..2], 16);
        g = Convert.ToByte(s[2..4], 16);
        b = Convert.ToByte(s[4..6], 16);
        return true;
    }

    private static bool IsHex(string s)
    {
        var t = s.Trim().TrimStart('#');
        return t.Length == 6 && t.All(Uri.IsHexDigit);
    }

    private static string NormalizeHex(string s)
    {
        var t = s.Trim().TrimStart('#').ToUpperInvariant();
        return "#" + t;
    }
}
