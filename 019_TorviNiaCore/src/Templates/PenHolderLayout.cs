/*
 * Records that hold the results of a pen-holder layout: dividers with outlines, segments and
 * heights; per-row spacing figures; and overall metrics, whose Rows map links each row character
 * to its row record. Properties are init-only, so values are set once when a record is built.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record PenHolderDivider(
    string Id,
    string Kind,
    char Row,
    double Center,
    double A0,
    double A1,
    CadVector2[] Footprint,
    CadVector2[] Visible,
    IReadOnlyList<string> Cells)
{
    /// <summary>
    /// Defaults to an empty array, so a divider built without segments reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<PenHolderDividerSegment> Segments { get; init; } = Array.Empty<PenHolderDividerSegment>();

    public double Height { get; init; }

    public double Low { get; init; }
}

public sealed record PenHolderRow(
    char Row,
    double Span,
    double Available,
    double LockedSum,
    double? Free,
    IReadOnlyList<string> Ids,
    IReadOnlyList<string> Locked,
    double X0,
    double X1,
    double Ym);

public sealed record PenHolderMetrics
{
    public double XL { get; init; }
    public double XR { get; init; }
    public double YF { get; init; }
    public double YB { get; init; }
    /// <summary>
    /// Computed on each read from XR - XL; for example, XL 10 and XR 90 give 80.
    /// </summary>
    public double Fx => XR - XL;
    /// <summary>
    /// Computed on each read from YB - YF, in the same way as Fx.
    /// </summary>
    public double Fy => YB - YF;
    public double AvailableDepth { get; init; }
    public double FrontDepth { get; init; }
    public double BackDepth { get; init; }
    public double CrossCenter { get; init; }
    public string DepthMode { get; init; } = "ratio";
    /// <summary>
    /// Starts as an empty dictionary, so lookups work even when no rows are set.
    /// </summary>
    public IReadOnlyDictionary<char, PenHolderRow> Rows { get; init; } = new Dictionary<char, PenHolderRow>();
}
