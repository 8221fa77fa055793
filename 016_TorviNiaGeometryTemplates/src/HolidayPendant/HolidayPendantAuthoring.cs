/*
 * Declares three records that each pair a string-keyed map of template parameter values with
 * labels or text lines and status flags.
 */
using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string? Verify,
    int Rest,
    bool Bridge);

public sealed record HolidayPendantHoleSuggestion(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    IReadOnlyList<string> Lines);

/// <summary>
/// Draft is a mutable Dictionary, so its entries can change after construction, and record equality
/// compares it by reference rather than by contents.
/// </summary>
public sealed record HolidayPendantSwitchPlan(
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    bool Ok);
