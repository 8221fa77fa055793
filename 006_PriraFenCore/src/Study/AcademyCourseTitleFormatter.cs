/*
 * Strips a leading Chinese or English lesson-number prefix from a course title and collapses runs
 * of spaces, tabs and ideographic spaces into one space; blank input gives an empty string.
 */
using System.Text.RegularExpressions;

namespace PriraFen.Core.Study;

public static partial class AcademyCourseTitleFormatter
{
    public static string Format(string? rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return string.Empty;
        }

        var result = ChineseLessonPrefix().Replace(rawTitle.Trim(), string.Empty);
        // The English pattern runs on the output of the Chinese one, so both prefixes go:
        // "第1节：Lesson 2 - Intro" becomes "Intro".
        result = EnglishLessonPrefix().Replace(result, string.Empty);
        return RepeatedWhitespace().Replace(result, " ").Trim();
    }

    [GeneratedRegex(@"^\s*第\s*\d+\s*节\s*[:：]\s*", RegexOptions.CultureInvariant)]
    private static partial Regex ChineseLessonPrefix();

    [GeneratedRegex(@"^\s*Lesson\s*\d+\s*[,，:：-]?\s*", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex EnglishLessonPrefix();

    [GeneratedRegex(@"[ \t\u3000]+", RegexOptions.CultureInvariant)]
    private static partial Regex RepeatedWhitespace();
}
