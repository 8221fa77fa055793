/*
 * Records the outcome of switching a tube-cap style as one value: the draft parameters, both style
 * names, whether the result validates, the envelopes before and after, and the first issues and
 * pending dormant items.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// The declared, atomic result of changing Fixings+CapStyle.
/// </summary>
public sealed record TubeCapStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From, string To,
    bool ResultValid,
    double[] EnvelopeBefore, double[] EnvelopeAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues,
    IReadOnlyList<string> DormantPending)
{
    /// <summary>
    /// True only when IsSquare gives different answers for From and To, so a change between two
    /// square styles reports false.
    /// </summary>
    public bool SectionChanges
        => TubeCapTemplateDefinition.IsSquare(From)
           != TubeCapTemplateDefinition.IsSquare(To);
    /// <summary>
    /// True only when IsCap gives different answers for From and To; two cap styles, or two non-cap
    /// styles, report false.
    /// </summary>
    public bool MountChanges
        => TubeCapTemplateDefinition.IsCap(From)
           != TubeCapTemplateDefinition.IsCap(To);
}
