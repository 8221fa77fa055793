/*
 * Builds "V" display strings from a version and a build number. It can also split a dotted
 * component version whose last segment is the build number, then feed the parts back through
 * Format.
 */
using System.Globalization;
using System.Linq;

namespace Brinelor.Desktop.Update.Contracts;

public static class DesktopVersionDisplayFormatter
{
    public static string Format(
        string appVersion,
        int buildNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        ArgumentOutOfRangeException.ThrowIfLessThan(buildNumber, 1);

        var segments = appVersion.Split('.');
        // Two segments give "1.2" with 5 → "V1.2.5". Any other count gives "1.2.3" with 5 →
        // "V1.2.3 (build 05)". D2 pads to at least two digits, so 123 stays "123".
        return segments.Length == 2
            ? $"V{appVersion}.{buildNumber.ToString(CultureInfo.InvariantCulture)}"
            : $"V{appVersion} (build {buildNumber.ToString("D2", CultureInfo.InvariantCulture)})";
    }

    public static bool TryFormatComponentVersion(
        string? componentVersion,
        out string displayVersion)
    {
        displayVersion = string.Empty;
        if (string.IsNullOrWhiteSpace(componentVersion) ||
            componentVersion.Length > 80)
            return false;

        var segments = componentVersion.Split('.');
        if (segments.Length is not (3 or 4) ||
            segments
                .Take(segments.Length - 1)
                .Any(static part => !int.TryParse(
                    part,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out _)) ||
            !int.TryParse(
                segments[^1],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build) ||
            build < 1)
            return false;

        displayVersion = Format(
            string.Join('.', segments.Take(segments.Length - 1)),
            build);
        return true;
    }
}
