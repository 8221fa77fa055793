/*
 * Immutable records hold a split-collar cell set (polygon cells, cover and inner convex blocks, an
 * optional problem text) and a body sweep result (worst and end relation classes, runs, minimum
 * values).
 */
using TorviNia.Core.Models;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;

namespace TorviNia.Geometry.Templates.SplitCollar;

public sealed record SplitCollarCellSet(
    string Role,
    string Name,
    IReadOnlyList<IReadOnlyList<CadVector2>> Cells,
    IReadOnlyList<SplitCollarConvexBlock> Cover,
    IReadOnlyList<SplitCollarConvexBlock> Inner,
    int SplitCount,
    IReadOnlyList<SplitCollarHoleBox> HoleBoxes,
    string MethodText,
    string? Problem)
{
    public int CellCount => Cells.Count;
    /// <summary>
    /// Needs both a null Problem and at least one Cover block, so a set with cells but an empty
    /// Cover is not usable.
    /// </summary>
    public bool Usable => Problem is null && Cover.Count > 0;
}

public sealed record SplitCollarBodySweepResult(
    SplitCollarRelationClass Worst,
    IReadOnlyList<SplitCollarSweepRun> Runs,
    SplitCollarRelationClass End,
    double Min,
    double MinLo,
    double MinHi,
    string MethodText,
    bool Exact);
