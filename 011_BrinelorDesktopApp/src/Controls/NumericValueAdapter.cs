/*
 * Parses, formats and compares decimal values for the edit session; Exact is the shared default,
 * and virtual members let subclasses change any of the three. Parsing accepts only text that
 * decimal holds without loss.
 */
using System.Globalization;

namespace Brinelor.Desktop.App.Controls;

/// <summary>Exact decimal adapter.</summary>
public class NumericValueAdapter
{
	public static NumericValueAdapter Exact { get; } = new();
	public virtual bool TryParse(string text, CultureInfo culture, out decimal value)
	{
		// After parsing, both the text and the parsed value are reduced to a digits-and-exponent
		// form that must match.
		if (!decimal.TryParse(text, NumberStyles.Float, culture, out value)) return false;
		// Reject text that decimal cannot represent exactly by comparing the scientific normal
		// forms of the typed text and of the parsed value.
		return Canonical(text.Replace(culture.NumberFormat.NumberDecimalSeparator, ".", StringComparison.Ordinal)) ==
			Canonical(value.ToString("G29", CultureInfo.InvariantCulture));
	}
	/// <summary>
	/// "1.50" becomes digits "150" with exponent -2; removing the trailing zero gives "15e-1", the
	/// same result as 1.5. Text with more than one exponent, or an exponent beyond ±1000, gives
	/// null.
	/// </summary>
	private static string? Canonical(string text)
	{
		text = text.Trim(); var negative = text.StartsWith('-'); if (text.StartsWith('-') || text.StartsWith('+')) text = text[1..];
		var parts = text.Split('e', 'E'); if (parts.Length > 2) return null;
		var exp = 0;
		if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out exp) || Math.Abs((long)exp) > 1_000)) return null;
		var point = parts[0].IndexOf('.'); if (point >= 0) exp -= parts[0].Length - point - 1;
		// All-zero digits become "0" with no sign, so "-0" and "0.00" match zero.
		var digits = parts[0].Replace(".", "", StringComparison.Ordinal).TrimStart('0'); if (digits.Length == 0) return "0";
		var canonical = digits.TrimEnd('0'); exp += digits.Length - canonical.Length; return (negative ? "-" : "") + canonical + "e" + exp;
	}
	/// <summary>
	/// G29 writes no trailing zeros.
	/// </summary>
	public virtual string Format(decimal value, CultureInfo culture) => value.ToString("G29", culture);
	public virtual bool AreEqual(decimal left, decimal right) => left == right;
}
