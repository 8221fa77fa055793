using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// One auto-fix the constraint-aware renumeration can apply to a rejected
/// candidate: the parameter set to change, the verified result, and what
/// remains. <c>Ask</c> signals a question the designer answers rather than
/// a mechanical step.
/// </summary>
public sealed record EmbossToolFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set,
    string? Verify,
    int Rest,
    EmbossToolFixAsk? Ask,
    IReadOnlyList<double> EnvelopeBefore,
    IReadOnlyList<double> EnvelopeAfter);
