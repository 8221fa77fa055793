/*
 * Formats vectors as fixed five-decimal invariant strings and gathers validation output into a
 * ShimWedgeModel. Errors go to Issues, with a matching placement in Contexts, while warnings and
 * info go to Notes with a tab and group. For example, (1.234567, -0.000001, 2) becomes
 * "1.23457,0.00000,2.00000".
 */
using System.Globalization;
using System.Text.Json;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ShimWedgeParameterResolver
{
    // Rounds each axis to 5 decimals; the "+ 0d" turns a negative zero into a plain zero.
    internal static string FormatVector(CadVector3 v)
        => string.Create(CultureInfo.InvariantCulture,
            $"{Math.Round(v.X * 100000d) / 100000d + 0d:F5},{Math.Round(v.Y * 100000d) / 100000d + 0d:F5},{Math.Round(v.Z * 100000d) / 100000d + 0d:F5}");

    /// <summary>
    /// Runs its action once per Dispose call, so the caller's cleanup happens when the scope ends.
    /// </summary>
    private sealed class SlowEvaluationScope(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    private sealed class Collector(ShimWedgeModel model)
    {
        public void Error(string code, string message, string field, ShimWedgeIssueContext? context = null)
        {
            // Issues and Contexts are appended together, so index i in both refers to the same
            // error and the two lists must stay the same length.
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            model.Contexts.Add(context ?? Place(field, null, null, null));
        }

        public void Warn(string code, string message, string field)
        {
            // Tab and group are derived from the field name; the overloads below take them
            // explicitly instead.
            var (tab, group) = PlaceOf(field);
            model.Notes.Add(new ShimWedgeNote(field, code, message, "warn", tab, group));
        }

        public void Info(string code, string message, string field)
        {
            var (tab, group) = PlaceOf(field);
            model.Notes.Add(new ShimWedgeNote(field, code, message, "info", tab, group));
        }

        public void Info(string code, string message, string field, string tab, string group)
            => model.Notes.Add(new ShimWedgeNote(field, code, message, "info", tab, group));

        public void Warn(string code, string message, string field, string tab, string group)
            => model.Notes.Add(new ShimWedgeNote(field, code, message, "warn", tab, group));

        /// <summary>
        /// Only Issues are checked here, so notes from Warn or Info never count as errors.
        /// </summary>
        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        public bool Any => model.Issues.Count > 0;
    }
}
