/*
 * Fills named placeholders positionally and writes the result to System.Diagnostics.Trace at
 * information or warning level. The exception overload records only the exception's type name, not
 * its message.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.AiCad;

internal static partial class AiCadLog
{
    /// <summary>
    /// The rendered text goes in as the argument of "{0}", so braces left in it are not read as
    /// format items.
    /// </summary>
    public static void Information(string template, params object?[] values) => Trace.TraceInformation("{0}", Render(template, values));
    public static void Warning(string template, params object?[] values) => Trace.TraceWarning("{0}", Render(template, values));
    public static void Warning(Exception error, string template, params object?[] values) => Trace.TraceWarning("{0} error={1}", Render(template, values), error.GetType().Name);

    private static string Render(string template, object?[] values)
    {
        var index = 0;
        // Values fill placeholders by position, not by name. With "{A} and {B}" and one value 3,
        // the result is "3 and {B}". "{0}" never matches the pattern.
        return Placeholder().Replace(template, _ => index < values.Length ? Convert.ToString(values[index++], CultureInfo.InvariantCulture) ?? "" : _.Value);
    }

    [GeneratedRegex(@"\{[A-Za-z][A-Za-z0-9]*\}")]
    private static partial Regex Placeholder();
}
