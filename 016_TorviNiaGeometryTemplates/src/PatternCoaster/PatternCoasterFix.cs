/*
 * Record pairing a label with keyed template parameter values, verify text, an integer and two
 * warning lists.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set,
    string Verify,
    int Rest,
    IReadOnlyList<string> NewWarnings,
    IReadOnlyList<string> NewWarningTexts
)
{
}
