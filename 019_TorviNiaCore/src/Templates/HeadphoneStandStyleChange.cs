/*
 * Bundles a parameter draft, From and To names, added, retired and kept lists, a validity flag and
 * before-and-after arrays.
 */
namespace TorviNia.Core.Templates;

/// <summary>
/// Generated equality compares the arrays and collections by reference, not by their contents.
/// </summary>
public sealed record HeadphoneStandStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From,
    string To,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Retired,
    IReadOnlyList<string> Kept,
    bool ResultValid,
    double[] EnvelopeBefore,
    double[] EnvelopeAfter,
    IReadOnlyDictionary<string, double[]> MembersAfter)
{
}
