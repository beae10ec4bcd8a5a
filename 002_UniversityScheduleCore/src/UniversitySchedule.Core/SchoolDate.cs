/*
 * Parses loosely written dates into DateOnly and formats them for display, and the other rules
 * parse every date string through TryParse. Input is first normalised to ASCII, then its
 * separators become hyphens and its whitespace is removed. The result must then match a strict
 * year-month-day pattern. Normalize and Short return the trimmed input unchanged when it cannot be
 * parsed, instead of failing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace UniversitySchedule.Core;

public static partial class SchoolDate
{
    public static bool TryParse(string text, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = NormalizeText(text).Trim();
        if (s.Length == 0) return false;
        // Year and month markers become hyphens and the day marker is dropped, so full-width
        // digits written with these characters end up as digits joined by hyphens.
        s = s.Replace('年', '-').Replace('月', '-').Replace("日", "")
             .Replace('/', '-').Replace('.', '-').Replace('－', '-');
        s = WhitespaceRegex().Replace(s, "");
        var m = DateRegex().Match(s);
        if (!m.Success) return false;
        try
        {
            // The pattern also accepts impossible values such as month 13 or day 31 in a short
            // month. The DateOnly constructor throws on these, and the catch turns that into
            // false.
            date = new DateOnly(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
                                int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string Normalize(string text) => TryParse(text, out var d) ? d.ToString("yyyy-MM-dd") : (text ?? "").Trim();

    public static string Short(string text) => TryParse(text, out var d) ? $"{d.Month:00}/{d.Day:00}" : (text ?? "").Trim();

    public static string Long(DateOnly date) => WeekMath.DateLabel(date);

    // Full-width digits, full-width colon and ideographic space to their ASCII forms.
    public static string NormalizeText(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var ch = chars[i];
            if (ch is >= '０' and <= '９')
            {
                // Full-width digits are contiguous just like ASCII digits, so subtracting the
                // full-width zero gives the digit value.
                chars[i] = (char)(ch - '０' + '0');
            }
            else if (ch == '：')
            {
                chars[i] = ':';
            }
            else if (ch == '\u3000')
            {
                chars[i] = ' ';
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// The year must be exactly four digits, and the month and day may be one or two digits.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d{4})-(\d{1,2})-(\d{1,2})\s*$")]
    private static partial Regex DateRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
