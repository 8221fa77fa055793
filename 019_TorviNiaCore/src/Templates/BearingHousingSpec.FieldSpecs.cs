/*
 * Immutable records describe bearing-housing template entries: numeric fields with bounds, step
 * and guidance text, enum fields with options and linked parameter keys, and derived values given
 * as formula strings.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record BearingHousingFieldSpec(
    string Key,
    string Label,
    string Unit,
    string Authority,
    double? Default,
    double Min,
    double Max,
    string Dynamic,
    double Step,
    string StepWhy,
    bool Optional,
    string Structures,
    string Basis,
    string Dormant,
    string Members,
    string Error,
    string Fix,
    string Manufacturing,
    string Tab,
    string Group,
    string Source,
    string Note)
{
    public bool Required => !Optional;
    /// <summary>
    /// Both properties depend only on Optional, so a field is never both required and optional; the
    /// text labels optional fields as nullable (empty means unknown).
    /// </summary>
    public string RequiredText => Optional ? "可空（空＝未知）" : "必填（生效时）";
}

public sealed record BearingHousingEnumFieldSpec(
    string Key,
    string Label,
    string Control,
    string Default,
    string Options,
    string Tab,
    string Note,
    IReadOnlyList<string> ParameterKeys);

/// <summary>
/// Formula is only stored as text here and is not evaluated.
/// </summary>
public sealed record BearingHousingDerivedSpec(
    string Key,
    string Label,
    string Unit,
    string Formula,
    string Source);
