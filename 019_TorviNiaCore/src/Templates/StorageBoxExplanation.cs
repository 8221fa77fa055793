using System.Collections.Generic;

namespace TorviNia.Core.Templates;

/// <summary>
/// Region of the interior: X0,X1,Y0,Y1 global mm. Kind: main | chip | light | konvertibilis | lock | long.
/// Row 0 = bottom (Row 1 = top). Column from the LEFT. Strip = lateral strip index.
/// </summary>
public sealed record StorageBoxRegion(string Id, string Kind,
    double X0, double X1, double Y0, double Y1,
    int Row, int Column, int Strip)
{
    /// <summary>
    /// Assumes X1 &gt;= X0; a reversed region gives a negative width, nothing here orders the
    /// bounds.
    /// </summary>
    public double Width => X1 - X0;
    /// <summary>
    /// Same for Y: a region with Y0 = 10, Y1 = 40 has Depth 30 mm.
    /// </summary>
    public double Depth => Y1 - Y0;

    public bool Corner { get; init; }
    public bool TouchesFront { get; init; }

    /// <summary>lock/long are structural (fixed); main/chip/light are user-assignable.</summary>
    public bool IsFixed => Kind is "lock" or "long";
}

/// <summary>A user-movable partition, exactly one crossing the interior per axis.
/// AlongY=false: vertical partition between X lateral strips, spanning Y [A0..A1].
/// AlongY=true:  horizontal partition between Depth levels, spanning X [A0..A1].</summary>
public sealed record StorageBoxDivider(string Id, bool AlongY, double Center,
    double A0, double A1, bool Main, bool FrontJoint);

/// <summary>
/// Allocation along one axis; Widths holds one entry per strip, so Count is expected to match its
/// length.
/// </summary>
public sealed record StorageBoxAllocation(string Axis, int Count, double Length,
    double Available, double Locked, double Remaining, int Unlocked,
    IReadOnlyList<double> Widths);

/// <summary>
/// Error carries the message when the layout could not be built.
/// </summary>
public sealed record StorageBoxLayout(IReadOnlyList<StorageBoxRegion> Regions,
    IReadOnlyList<StorageBoxDivider> Dividers,
    StorageBoxAllocation Allocation, string Error);
