/*
 * Immutable records hold a bushing fit check's outcome, an output condition paired with its fit
 * and result, and an identity state. Derived properties turn the stored values into keys, labels,
 * a comparison map and flags on each read.
 */
using TorviNia.Core.Templates.Engineering;
namespace TorviNia.Core.Templates;

public sealed record BushingJ01Result(
    HoleShaftFitState State,
    string? Reference,
    HoleShaftFitProfile? Profile,
    HoleShaftFitGrade? Grade,
    BushingFitCondition Current,
    IReadOnlyList<string> Checked,
    IReadOnlyList<BushingJ01Unchecked> Unchecked,
    IReadOnlyList<BushingJ01Diff> Diffs,
    IReadOnlyList<BushingJ01Diff> ProcessDiffs,
    int? LatestVersion,
    bool ServiceUnconnected,
    string? ServiceWhy,
    string? Why)
{
    public string Key => BushingParameterResolver.J01StateKey(State);
    public string StateName => BushingParameterResolver.J01StateName(State);
    public bool Fixture => Profile?.Fixture == true;
    public string Label => StateName + (Fixture ? BushingParameterResolver.Phrase("j01.fixture") : "");
    /// <summary>
    /// NaN, not zero, when no grade is present, so a missing grade stays distinct from a real zero
    /// compensation.
    /// </summary>
    public double Compensation => Grade?.DiameterCompensation ?? double.NaN;

    public IReadOnlyDictionary<string, HoleShaftFitComparison> Comparisons
    {
        get
        {
            // The map is rebuilt on every read. Unchecked entries are written after checked keys,
            // so a key in both lists ends with its unchecked comparison.
            var result = new Dictionary<string, HoleShaftFitComparison>(StringComparer.Ordinal);
            foreach (var key in Checked) result[key] = HoleShaftFitComparison.Checked;
            foreach (var item in Unchecked) result[item.Key] = item.Comparison;
            return result;
        }
    }

    public static IReadOnlyList<string> NotCovered => HoleShaftFitFormats.NotCovered;
    /// <summary>
    /// A match on a fixture profile does not count as verified.
    /// </summary>
    public bool VerifiedMatch => State == HoleShaftFitState.Match && !Fixture;
}

public sealed record BushingOutputFit(
    BushingOutputCondition Condition,
    BushingFitCondition Fit,
    BushingJ01Result J01)
{
    public string FitFingerprint => Fit.Fingerprint;
}

public sealed record BushingIdentityState(
    string State,
    int Rule,
    int CurrentRule,
    string? Reason,
    string? SignatureKind,
    bool StructureInvalid,
    string? Saved,
    string? Rebuilt,
    string Current)
{
    public bool Ready => State == "normal";
    /// <summary>
    /// The is-pattern binds before &amp;&amp;, so pending or unknown both qualify, but only while
    /// StructureInvalid is false.
    /// </summary>
    public bool Migratable => State is "pending" or "unknown" && !StructureInvalid;
}
