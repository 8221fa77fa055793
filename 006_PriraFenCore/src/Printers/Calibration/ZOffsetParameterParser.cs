/*
 * Scans parameter strings for an M851 marker, pulls a Z number from each matching string, and
 * keeps it if it parses in invariant culture and lies within the given range.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace PriraFen.Core.Printers.Calibration;

public static partial class ZOffsetParameterParser
{
    public static bool TryParse(
        IEnumerable<string> parameters,
        decimal minOffset,
        decimal maxOffset,
        out decimal value)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        value = default;
        var found = false;

        foreach (var parameter in parameters)
        {
            if (string.IsNullOrWhiteSpace(parameter) || !M851Marker().IsMatch(parameter))
            {
                continue;
            }

            var match = ZValue().Match(parameter);
            // Only a sign and a decimal point are allowed, so the number must be plain digits.
            const NumberStyles numberStyles = NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint;
            if (!match.Success
                || !decimal.TryParse(
                    match.Groups[1].Value,
                    numberStyles,
                    CultureInfo.InvariantCulture,
                    out var parsed)
                || parsed < minOffset
                || parsed > maxOffset)
            {
                continue;
            }

            // A later valid value overwrites an earlier one, so the last in-range value wins, and
            // out-of-range values are skipped rather than failing the whole parse.
            value = parsed;
            found = true;
        }

        return found;
    }

    [GeneratedRegex(@"\bM851\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex M851Marker();

    /// <summary>
    /// Z must start the string or follow whitespace, and the number must end at whitespace or the
    /// string end, so "M851 Z-1.25" captures -1.25 but "Z-1.25," does not match.
    /// </summary>
    [GeneratedRegex(
        @"(?:^|\s)Z([+-]?(?:\d+(?:\.\d*)?|\.\d+))(?:\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ZValue();
}
