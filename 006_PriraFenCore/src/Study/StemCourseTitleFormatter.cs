/*
 * Shortens a course title. After a Chinese "第N课：" prefix it keeps the text before the first comma,
 * after an English "Lesson N:" prefix the text before the first em or en dash, and otherwise it
 * returns the trimmed title unchanged.
 */
using System.Text.RegularExpressions;

namespace PriraFen.Core.Study;

public static partial class StemCourseTitleFormatter
{
    public static string Format(string? rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return string.Empty;
        }

        var title = rawTitle.Trim();
        if (ChineseLessonPrefix().IsMatch(title))
        {
            title = ChineseLessonPrefix().Replace(title, string.Empty);
            return TakeBeforeFirst(title, '，', ',');
        }

        // The Chinese check runs first, so an English prefix is never stripped from a title that
        // had a Chinese one.
        if (EnglishLessonPrefix().IsMatch(title))
        {
            title = EnglishLessonPrefix().Replace(title, string.Empty);
            // For example, "Lesson 3: Gears — how they turn" gives "Gears".
            return TakeBeforeFirst(title, '—', '–');
        }

        return title;
    }

    private static string TakeBeforeFirst(string value, params char[] separators)
    {
        var separatorIndex = value.IndexOfAny(separators);
        return separatorIndex < 0 ? value.Trim() : value[..separatorIndex].Trim();
    }

    [GeneratedRegex(@"^\s*第\s*\d+\s*课\s*[:：]\s*", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseLessonPrefix();

    [GeneratedRegex(@"^\s*Lesson\s+\d+\s*:\s*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EnglishLessonPrefix();
}
