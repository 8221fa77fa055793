using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// One input field of the hand-stamp constraint spec: its key, label,
/// unit, default and allowed range, tab and group, source, step and the
/// reason for that step, and whether it is optional.
/// </summary>
public sealed record HandStampFieldSpec(
    string Key,
    string Label,
    string Unit,
    double Default,
    double Min,
    double Max,
    string Tab,
    string Group,
    string Source,
    double Step,
    string StepWhy,
    bool? Optional);

/// <summary>
/// A value that is always derived (never an input).
/// <c>Rule</c> names the derivation; <c>From</c> names what it is derived from.
/// </summary>
public sealed record HandStampDerivedSpec(
    string Key,
    string Label,
    string Unit,
    string Rule,
    string From);

/// <summary>
/// A parameterized shape: its key, display name and the parameter keys it uses.
/// </summary>
public sealed record HandStampParamShape(
    string Key,
    string Name,
    IReadOnlyList<string> Keys)
{
    /// <summary>
    /// Exact, case-sensitive ordinal match on Key: "Circle" or " circle" is not a circle. The Keys
    /// list plays no part, so a shape is a circle by its key alone, whatever parameters it lists.
    /// </summary>
    public bool IsCircle => Key == "circle";
}

/// <summary>
/// One quick-flow option: its id, display name and summary.
/// </summary>
public sealed record HandStampQuickFlow(
    string Id,
    string Name,
    string Summary);

/// <summary>
/// One graphic: its key, name, source file with its SHA-256, derivation and
/// whether it is asymmetric. NameKey is the UI vocabulary key ("graphic."+key).
/// </summary>
public sealed record HandStampGraphicEntry(
    string Key,
    string Name,
    string SourceFile,
    string SourceSha256,
    string Derive,
    bool Asymmetric)
{
    /// <summary>
    /// Built from Key on each read, so it always follows the current Key and is never stored
    /// separately. An empty Key gives just the prefix "graphic.".
    /// </summary>
    public string NameKey => "graphic." + Key;
}
