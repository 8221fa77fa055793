/*
 * Immutable records that describe an emboss tool's template schema: numeric and enum fields,
 * derived values, shapes that group field keys, and quick-flow presets; they hold data only.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Only Whole has a default, false; Optional is nullable, so null stays distinct from false.
/// </summary>
public sealed record EmbossToolFieldSpec(string Key, string Label, string Unit, double Default,
    double Min, double Max, string Tab, string Group, string Source, double Step, string StepWhy, bool? Optional,
    bool Whole = false);

public sealed record EmbossToolEnumFieldSpec(string Key, string Label, string Control, string Default,
    string Values, string Tab, string Note);

public sealed record EmbossToolDerivedSpec(string Key, string Label, string Unit, string Rule, string From);

public sealed record EmbossToolParamShape(string Key, string Name, IReadOnlyList<string> Keys)
{
    /// <summary>
    /// String equality here is ordinal and case-sensitive, so only an exact "circle" key counts;
    /// "Circle" gives false.
    /// </summary>
    public bool IsCircle => Key == "circle";
}

public sealed record EmbossToolQuickFlow(string Id, string Name, string Summary, string Preset);
