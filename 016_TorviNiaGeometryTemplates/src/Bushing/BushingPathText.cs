/*
 * Formats a number in invariant culture to fixed digits, then trims trailing zeros and the point.
 * Non-finite values become a dash, and "-0" becomes "0".
 */
using System.Globalization;

namespace TorviNia.Geometry.Templates.Bushing;

internal static class BushingPathText
{
    internal static string Fmt(double v, int digits)
    {
        if (!double.IsFinite(v)) { return "—"; }
        string s = v.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        if (s.Contains('.', StringComparison.Ordinal)) { s = s.TrimEnd('0').TrimEnd('.'); }
        return s is "-0" ? "0" : s;
    }
}
