/*
 * Declares immutable records that carry the results of a bushing path check: relation readings,
 * narrow runs, display segments, partially checked ranges and a summary that bundles the emitted
 * rows with separate lists of unresolved, partial and finding steps.
 */
using System.Collections.Generic;
using TorviNia.Core;

namespace TorviNia.Geometry.Templates.Bushing;

public readonly record struct BushingRelationReading(BushingPathRelation Relation, BushingPathClass Class);

/// <summary>
/// Holds the run's extent twice, as Start/End and as GlobalStart/GlobalEnd, alongside its step's
/// key, name and index.
/// </summary>
public sealed record BushingNarrowRun(
    string StepKey,
    string StepName,
    int StepIndex,
    double Start,
    double End,
    double GlobalStart,
    double GlobalEnd,
    BushingPathClass Class);

public readonly record struct BushingDisplaySegment(
    int StepIndex,
    double X0,
    double X1,
    BushingPathClass Class,
    bool Widened,
    double Start,
    double End);

public sealed record BushingPartialRange(
    BushingPathRow Row,
    double CheckedStart,
    double UncheckedEnd);

/// <summary>
/// StepCount counts every row in Rows, not only the rows in the three step lists.
/// </summary>
public sealed record BushingPathSummary(
    BushingPathOutcome Outcome,
    IReadOnlyList<BushingPathRow> Rows,
    IReadOnlyList<BushingPathRow> UnresolvedSteps,
    IReadOnlyList<BushingPartialRange> PartialSteps,
    IReadOnlyList<BushingPathRow> FindingSteps)
{
    /// <summary>
    /// Number of rows the path tool emitted.
    /// </summary>
    public int StepCount => Rows.Count;
}
