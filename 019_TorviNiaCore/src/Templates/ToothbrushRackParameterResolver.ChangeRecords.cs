/*
 * Declares three immutable positional records that carry the result of a change to rack
 * parameters, each holding a string-keyed parameter map; the partial resolver class adds no
 * members here.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
}

/// <summary>
/// Generated record equality compares the double arrays and the lists by reference, so two changes
/// with equal contents in separate instances are not equal.
/// </summary>
public sealed record ToothbrushRackStyleChange(IReadOnlyDictionary<string, TemplateParameterValue> Draft, string From, string To, IReadOnlyList<string> MembersFrom, IReadOnlyList<string> MembersTo, IReadOnlyList<string> Retired, IReadOnlyList<string> Added, IReadOnlyList<string> DormantGroups, bool ResultValid, double[] EnvelopeBefore, double[] EnvelopeAfter, IReadOnlyList<TemplateValidationIssue> FirstIssues);

/// <summary>
/// FixedWidth and FixedDepth are nullable, so either may be absent.
/// </summary>
public sealed record ToothbrushRackFormChange(IReadOnlyDictionary<string, TemplateParameterValue> Draft, string From, string To, double? FixedWidth, double? FixedDepth, bool ResultValid, double[] EnvelopeBefore, double[] EnvelopeAfter, IReadOnlyList<TemplateValidationIssue> FirstIssues);

/// <summary>
/// The Diameters tuples have no element names, so callers read them as Item1 through Item4.
/// </summary>
public sealed record ToothbrushRackPerChange(IReadOnlyDictionary<string, TemplateParameterValue> Changes, string To, string Source, IReadOnlyList<string> Affected, IReadOnlyList<(string, string, double, double)> Diameters);
