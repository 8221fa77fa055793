/*
 * Puts a semicolon after the leading spaces or tabs of each line that starts with MachineType:,
 * ignoring case, which turns it into a G-code comment.
 */
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

internal static partial class GCodeTemplateCompatibility
{
    internal static string Normalize(string text)
        => MachineMetadata().Replace(text, "$1;$2");

    [GeneratedRegex(@"^([ \t]*)(MachineType:[^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex MachineMetadata();
}
