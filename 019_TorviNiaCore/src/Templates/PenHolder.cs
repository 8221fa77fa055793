/*
 * Immutable records that carry pen holder results: a rib layout, envelope bounds with a source
 * map, partition measurements, field notes and optional issue context.
 */
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public sealed record PenHolderRibLayout(
    IReadOnlyList<PenHolderRib> Ribs,
    IReadOnlyList<PenHolderRibRun> Runs,
    double MinimumGap,
    double Perimeter,
    IReadOnlyList<string> Reasons);

public sealed record PenHolderEnvelope(double X0, double X1, double Y0, double Y1, double Z1, IReadOnlyDictionary<string, string> Sources)
{
    /// <summary>
    /// Widths come from the bounds, so X0 = -10 and X1 = 30 give 40.
    /// </summary>
    public double Width => X1 - X0;
    public double Depth => Y1 - Y0;
    /// <summary>
    /// With no lower z bound, height is Z1 itself, measured from zero.
    /// </summary>
    public double Height => Z1;
}

public sealed record PenHolderPartitionCheck(
    double CavityArea,
    double Uncovered,
    double Overlap,
    double DividerOutsideArea,
    int DividerOutsidePoints);

public sealed record PenHolderNote(
    string Field,
    string Code,
    string Message,
    string? Region = null);

/// <summary>
/// Every field is optional, and Value and Limit default to 0.
/// </summary>
public sealed record PenHolderIssueContext(
    string? Region = null,
    char? Row = null,
    int? Axis = null,
    double Value = 0,
    double Limit = 0,
    IReadOnlyList<string>? Others = null);
