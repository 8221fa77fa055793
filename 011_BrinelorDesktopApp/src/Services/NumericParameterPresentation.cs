/*
 * Converts stored ratios to displayed percentages and back, and strips a trailing unit suffix from
 * a label.
 */
namespace Brinelor.Desktop.App.Services;

public static class NumericParameterPresentation
{
    /// <summary>
    /// Going through decimal avoids binary noise: 0.07 * 100 as double is 7.000000000000001, but
    /// this returns 7.
    /// </summary>
    public static double ToPercent(double ratio) => (double)((decimal)ratio * 100M);

    public static double FromPercent(double percent) => (double)((decimal)percent / 100M);

    public static string WithoutUnitSuffix(string? label, string unit)
    {
        var value = label?.TrimEnd() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(unit)) return value;

        foreach (var suffix in new[] { $"({unit})", $"（{unit}）", $" / {unit}", $" {unit}" })
        {
            if (value.EndsWith(suffix, StringComparison.Ordinal))
                return value[..^suffix.Length].TrimEnd();
        }

        return value;
    }
}
