/*
 * Converts money text that uses dots as thousands separators and a comma as the decimal mark into
 * a decimal, or zero when blank or unparsable.
 */
namespace PriraFen.Core;

public static class NumberParser
{
    public static decimal ParseMoney(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return 0m;

        // Dots are removed first, then the comma becomes the point: "1.234,56" gives "1234.56".
        var cleaned = input.Replace(".", "", StringComparison.Ordinal)
                           .Replace(",", ".", StringComparison.Ordinal)
                           .Trim();

        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }
}
