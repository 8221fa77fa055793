using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>Native reading of one slicer canal at one height.</summary>
/// <param name="Cx">Fitted hole centre X.</param>
/// <param name="Cz">Fitted hole centre Z.</param>
/// <param name="ZLow">Lower chord endpoint height.</param>
/// <param name="ZHigh">Upper chord endpoint height.</param>
public sealed record SplitCollarHoleReading(
    int Index,
    bool Found,
    int Matches,
    double Y,
    double Cx,
    double Cz,
    double Pass,
    double End,
    double ZLow,
    double ZHigh,
    double RingGap,
    int Sides)
{
    /// <summary>
    /// Takes the lower of the two chord endpoints, so the result does not depend on which endpoint
    /// was stored as ZLow.
    /// </summary>
    public double ZMin => Math.Min(ZLow, ZHigh);
}

/// <summary>Native reading for one export member.</summary>
public sealed record SplitCollarMemberReading(
    string Role,
    SplitCollarMeshTopology Topology,
    SplitCollarSlice SliceZ,
    IReadOnlyList<SplitCollarHoleReading> Holes)
{
    /// <summary>
    /// Passes through to the mesh topology, so the member reading and its topology always report
    /// the same component count.
    /// </summary>
    public int Components => Topology.Components;
    /// <summary>
    /// Validity comes only from the topology; the hole readings do not affect it.
    /// </summary>
    public bool Valid => Topology.Valid;
}

/// <summary>Native horizontal clamp scan at one height.</summary>
public sealed record SplitCollarGapReading(
    double X,
    bool Cover,
    double Lo,
    double Hi,
    double Width,
    IReadOnlyList<SplitCollarInterval> Intervals);

/// <summary>Native radial reading through the bore allowance.</summary>
public sealed record SplitCollarBoreReading(
    double Cx,
    double Cy,
    double Radius,
    double Pass,
    int EdgeCount,
    double OuterRadius,
    double TRing)
{
    /// <summary>
    /// Diameter from the fitted radius, for example a radius of 4.1 gives 8.2.
    /// </summary>
    public double Dh => 2 * Radius;
}

/// <summary>Native circle fit.</summary>
/// <param name="Cx">Centre X.</param>
/// <param name="Cy">Centre Y.</param>
/// <param name="Radius">Radius.</param>
public sealed record SplitCollarCircleFit(double Cx, double Cy, double Radius);
