/*
 * Immutable records describe a desk tray layout: dividers placed by a run character and center,
 * joints linking a point to a divider id, edge notches, and metrics whose spans are computed from
 * stored bounds.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// From and Side default to null when omitted.
/// </summary>
public sealed record DeskTrayDivider(string Id, char Run, double Center, double? From = null, string Side = null);
public sealed record DeskTrayJoint(CadVector2 Point, string Divider);

public sealed record DeskTrayNotch(
    string Edge, DeskTrayEdge Info, CadVector2 Center, double Width, double Drop,
    double Offset, double Radius, string Zone, double Reach);

/// <summary>عناصر هندسة صينية المكتب.</summary>
public sealed record DeskTrayLayoutMetrics
{
    public double XL { get; init; }
    public double XR { get; init; }
    public double YF { get; init; }
    public double YB { get; init; }
    /// <summary>
    /// Computed on each read, not stored: XL 10 and XR 90 give Fx 80.
    /// </summary>
    public double Fx => XR - XL;
    public double Fy => YB - YF;
    public double A { get; init; }
    public double B { get; init; }
    public double C { get; init; }
    public double Available { get; init; }
    /// <summary>
    /// Holds "x" unless set at initialization.
    /// </summary>
    public string Axis { get; init; } = "x";
    public double MainCenter { get; init; }
    public double SideWidth { get; init; }
    public double BranchCenter { get; init; }
    public double SmallDepth { get; init; }
    public double MainDepth { get; init; }
    public double SlotAtDivider { get; init; }
    public double SlotFull { get; init; }
    public double DividerLength { get; init; }
}
