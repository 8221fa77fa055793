namespace TorviNia.Core.Templates;

/// <summary>
/// One actionable remediation offered for a
/// <see cref="ParametricTemplateIssue"/> surfaced by
/// <see cref="LiddedBoxBuilder.CheckLiddedBox(LiddedBoxRequest)"/>.
/// </summary>
/// <param name="IssueCode">Stable issue code this option remedies (e.g. <c>DIMENSION_INVALID</c>, <c>UNITS_INVALID</c>, <c>MISSING_DIMENSION</c>, <c>UNKNOWN_PARAMETER</c>).</param>
/// <param name="Field">Request field the fix applies to, when resolvable. <c>null</c> when the issue is not tied to a single known request field (e.g. <c>GEOMETRY_EXPORT_FAILED</c>, <c>UNKNOWN_TEMPLATE_TYPE</c> from a manifest disagreement).</param>
/// <param name="Code">Stable fix code (e.g. <c>SET_UNITS_MM</c>, <c>SET_WIDTH_80</c>, <c>ADD_HEIGHT_60</c>, <c>REMOVE_UNKNOWN_PARAMETER</c>) the UI uses to look up user-facing label / action text. Localized text is NOT carried here; consumers translate.</param>
/// <param name="Args">Deterministic fix arguments in declaration order (e.g. <c>["mm"]</c>, <c>["widthMm", "80"]</c>). Always non-null.</param>
/// <param name="Label">Short user-facing summary stating WHAT the option does. Stable English fallback for non-localized consumers (CLI, logs).</param>
/// <param name="Action">User-facing action text. Stable English fallback for non-localized consumers (CLI, logs).</param>
/// <param name="RemainingCount">Number of additional fix options still available for this issue beyond the ones included in THIS response. <c>0</c> means the returned options are the complete set emitted by the heuristics; positive values mean the bounded <c>MaxFixesPerIssue</c> cap stopped enumeration early. Always non-negative.</param>
public sealed record LiddedBoxFix(
    string IssueCode,
    string? Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    string Action,
    int RemainingCount);
