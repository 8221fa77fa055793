/*
 * Records validation findings into a shared model and carries working values for the resolver.
 * Collector adds each error to both model.Issues and model.Contexts, so the two lists stay
 * index-aligned, while warnings and informational notes go to model.Notes tagged "warn" or "info".
 * Ctx holds numbers computed between resolver steps, and DrainAt derives a slope-adjusted value
 * from them. Two records package the outcome of style and basis changes.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

public static partial class SpongeRackParameterResolver
{
    private sealed class Collector(SpongeRackModel model)
    {
        public void Error(string code, string message, string field, SpongeRackIssueContext? context = null)
        {
            model.Issues.Add(new TemplateValidationIssue(field, code, message));
            // A context is added for every error, with a NaN-valued default when none is passed,
            // so Contexts[i] always belongs to Issues[i].
            model.Contexts.Add(context ?? new SpongeRackIssueContext(null, null, double.NaN));
        }

        public void Warn(string code, string message, string field, string? fixGen = null)
            => model.Notes.Add(new SpongeRackNote(field, code, message, "warn", fixGen));

        public void Info(string code, string message, string field)
            => model.Notes.Add(new SpongeRackNote(field, code, message, "info", null));

        public bool Has(string code) => model.Issues.Any(i => i.Code == code);
        public bool HasWarn(string code) => model.Notes.Any(n => n.Level == "warn" && n.Code == code);
        public bool Any => model.Issues.Count > 0;
        /// <summary>
        /// Any counts every issue, but AnyFatal is true only if some issue's code is in Fatal.
        /// </summary>
        public bool AnyFatal => model.Issues.Any(i => Fatal.Contains(i.Code));
    }

    private sealed class Ctx
    {
        public double W, D, H, R, Tw, Tf, Hw, Hd, Cl, Db, YF0, Yc, Xn, Yn, Ri;
        public int N;
        public double Ws, Bw, Gm, Gme, Pitch;
        public SpongeRackSlope Slope = new(0, 0, 0, 0);
        public double Field, Avail;
        public double Gk = double.NaN;
        public double Sl, HF, Tb;
        public double YFi, ZDb, ZFb, ZFt, ZR, ZBr;
        /// <summary>
        /// Offsets Tb by the slope tangent times the distance from YFi, e.g. Tb=10, YFi=2, y=5,
        /// Tan=0.5 gives 11.5.
        /// </summary>
        public double DrainAt(double y) => Tb + (y - YFi) * Slope.Tan;
    }
}

public sealed record SpongeRackStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From,
    string To,
    IReadOnlyList<string> DormantGroups,
    IReadOnlyList<string> EnabledGroups,
    bool ResultValid,
    double[] EnvelopeBefore,
    double[] EnvelopeAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues);

public sealed record SpongeRackBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue>? Changes,
    string Code,
    IReadOnlyList<string> Args)
{
    /// <summary>
    /// An empty Code gives an empty message and skips Phrase.
    /// </summary>
    public string Message => Code.Length != 0
        ? SpongeRackParameterResolver.Phrase(Code, Args.ToArray<object>())
        : "";
}
