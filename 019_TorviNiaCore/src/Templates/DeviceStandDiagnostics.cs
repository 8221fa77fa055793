/*
 * Immutable records that carry device stand diagnostic data: strut geometry, field notes, the
 * values and limits behind an issue, and proposed fixes.
 */
using System.Collections.Generic;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record DeviceStandStrut(
    double Sr,
    CadVector2 Top,
    double FootY,
    double AngleDeg);

public sealed record DeviceStandNote(
    string Field,
    string Code,
    string Message);

public sealed record DeviceStandIssueContext(
    IReadOnlyList<string>? Also = null,
    double Value = 0,
    double Limit = 0,
    string? FixGen = null)
{
    public double FitDiameter { get; init; }
    public double Anchor { get; init; }
}

public sealed record DeviceStandFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    string Action,
    int RemainingCount)
{
    /// <summary>
    /// A negative RemainingCount marks the fix as needing confirmation, while zero or any positive
    /// count does not.
    /// </summary>
    public bool NeedsConfirm => RemainingCount < 0;
}
