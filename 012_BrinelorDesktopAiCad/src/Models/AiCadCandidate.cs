/*
 * Immutable record of one generated model version together with its review output and a rejected
 * flag.
 */
using System;
using System.Collections.Generic;

namespace Brinelor.Desktop.AiCad.Models;

public sealed record AiCadCandidate(
    int Version,
    int PlanRev,
    string Printer,
    DateTimeOffset At,
    string ModelAssetUrl,
    AiCadModelSpec Spec,
    IReadOnlyList<string> ReviewImageUrls,
    string ReviewSummary,
    string ReviewSeen,
    IReadOnlyList<AiCadKeyValue> Dims,
    IReadOnlyList<string> ToJudge,
    IReadOnlyList<string> Checks,
    IReadOnlyList<AiCadChange> Changes,
    bool Rejected)
{
    /// <summary>
    /// Because this is not a positional parameter, it is set only through an object initializer or
    /// with-expression and stays null otherwise.
    /// </summary>
    public string? PrinterAiRange { get; init; }
}
