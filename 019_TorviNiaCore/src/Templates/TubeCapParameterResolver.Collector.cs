/*
 * Collector records resolution problems on a TubeCapModel. Errors go to Issues, with a matching
 * context; warnings and info go to Notes, tagged with a level and a tab.
 */
namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
    sealed class SlowEvaluationScope(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    sealed class Collector(TubeCapModel model)
    {
        public void Error(string code, string message, string field, TubeCapIssueContext? context = null)
        {
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // Issues and Contexts grow together, so the same index in each refers to one error.
            model.Contexts.Add(context ?? new TubeCapIssueContext(null, null, null, "shape", "main", double.NaN, null, false));
        }

        public void Warn(string code, string message, string field, string tab = "shape") =>
            model.Notes.Add(new TubeCapNote(field, code, message, "warn", tab));

        public void Info(string code, string message, string field, string tab = "shape") =>
            model.Notes.Add(new TubeCapNote(field, code, message, "info", tab));

        public bool Has(string code) => model.Issues.Any(i => i.Code == code);

        public bool HasWarn(string code) => model.Notes.Any(n => n.Level == "warn" && n.Code == code);

        /// <summary>
        /// Counts only errors, so warnings and info notes never make this true.
        /// </summary>
        public bool Any => model.Issues.Count > 0;
    }
}
