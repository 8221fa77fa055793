using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Only TargetLongSide has a default value; the other two stay null unless the caller supplies
/// them.
/// </summary>
public sealed record HandStampSvgRoleOptions(
    double TargetLongSide = 44d,
    double? MillimetersPerUnit = null,
    double? FitShortSide = null);

/// <summary>Pure read-only evaluation of several hypothetical hand-stamp profiles.</summary>
public sealed record HandStampSwitchEvaluation(
    IReadOnlyList<double> Envelope,
    IReadOnlyList<string> ErrorHeads);

/// <summary>Complete hypothetical profile switch candidate. Applying it remains an aggregate operation.</summary>
public sealed record HandStampSwitchPlan(
    string Key,
    string Title,
    IReadOnlyList<string> Lines,
    Dictionary<string, TemplateParameterValue> Draft,
    bool Ok)
{
    /// <summary>
    /// Static and computed by passing null, so it never depends on any plan instance; MembersAfter
    /// passes this plan's Draft instead.
    /// </summary>
    public static IReadOnlyList<string> Members => HandStampTemplateDefinition.MembersOf(null);
    public IReadOnlyList<string> MembersAfter =>
        HandStampTemplateDefinition.MembersOf(Draft);
}

/// <summary>Pure projection of one retained hand-stamp value into the three native spinbox states.</summary>
public sealed record HandStampFieldState(
    string Key,
    bool Active,
    string Dependency,
    double Value,
    string Raw,
    string? Error)
{
    /// <summary>
    /// Set only when the field is inactive yet still holds an error, so an error is kept on a value
    /// the editor is not currently using.
    /// </summary>
    public bool DormantError => !Active && Error is not null;
}

/// <summary>Native first-cut validation message linked to the involved control and tab.</summary>
public sealed record HandStampBasicIssue(
    string Code,
    string Level,
    string Message,
    string Field,
    string Tab,
    string Group)
{
    /// <summary>
    /// Derived on every read from Code and Level.
    /// </summary>
    public string NativeCode => HandStampTemplateDefinition.NativeCode(Code, Level);
}
