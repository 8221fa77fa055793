/*
 * Immutable records that carry data and hold no logic: a modeling method with a worked example,
 * the tool actions in that example, and requests and findings for rollback, views and visual
 * checks. The example record's optional members are left out of JSON output when they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Cad;

public sealed record DesktopCadBrepToolExample(
    string StartingState,
    string ExpectedOutput,
    IReadOnlyList<DesktopCadBrepPlannedTool> Actions)
{
    /// <summary>
    /// Each optional member below is nullable and init-only, so a null value is omitted when
    /// writing JSON but still read back when present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedDataMember { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesktopCadBrepPrimitiveKind? ExistingFixture { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesktopCadBrepRegionIntent? RegionIntent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DesktopCadBrepLocalTrimIntent? TrimIntent { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? IndependentItemCount { get; init; }
}

public sealed record DesktopCadBrepModelingMethod(
    string Id,
    string Use,
    string Sequence,
    string Limits,
    DesktopCadBrepToolExample Example);

public sealed record DesktopCadBrepPlannedTool(
    string Id,
    string Tool,
    string ArgumentsJson,
    string SelectionFrom);

public sealed record DesktopCadBrepRollbackRequest(
    string SourceFingerprint,
    string Reason);

public sealed record DesktopCadBrepViewRequest(
    string Direction,
    string Section);

public sealed record DesktopCadBrepVisualFinding(
    string Question,
    string Area,
    string View,
    string Feature,
    string Verdict,
    string SuggestedCheck);
