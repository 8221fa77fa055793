/*
 * Record holding a title, confirm text, lines, an Ok flag and a mutable, reference-compared
 * parameter Draft dictionary.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed record PatternCoasterSwitchPlan(
    string Title,
    string Confirm,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    bool Ok
);
