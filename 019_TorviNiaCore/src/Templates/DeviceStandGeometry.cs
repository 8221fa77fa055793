using System.Collections.Generic;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
// An axis-aligned local cutter footprint [N0, N1] x [S0, S1].
public readonly record struct DeviceStandLocalRect(double N0, double N1, double S0, double S1);
// One resolved stand part: its local outline, the insert axis range A0/A1,
// the transverse range W0/W1, its pockets and an optional cut rectangle.
public sealed record DeviceStandPart
{
    public required string Role { get; init; }
    public required string Tag { get; init; }
    public required string NameKey { get; init; }
    public required string Name { get; init; }
    public required DeviceStandSolidKind Kind { get; init; }
    public required CadVector2[] Local { get; init; }
    // World-mm copies of the Local slots; empty until assigned.
    public CadVector2[] World { get; init; } = [];
    public required double A0 { get; init; }
    public required double A1 { get; init; }
    /// <summary>
    /// W0 and W1 default to zero, so a part built without them sweeps a zero-thickness prism.
    /// </summary>
    public double W0 { get; init; }
    public double W1 { get; init; }
    public IReadOnlyList<DeviceStandPocket> Pockets { get; init; } = [];
    public DeviceStandLocalRect? Rect { get; init; }
    public bool Cut { get; init; }

    // The physical solid for this part: the World outline swept over the
    // transverse range W0/W1, as an X prism or a Z prism depending on Kind.
    public DeviceStandSolid WorldSolid()
        => Kind == DeviceStandSolidKind.Xp
            ? DeviceStandSolid.XPrism(World, W0, W1)
            : DeviceStandSolid.ZPrism(World, W0, W1);
}
// An interval [X0, X1].
public readonly record struct DeviceStandSegment(double X0, double X1)
{
    /// <summary>
    /// Negative when X1 is below X0; the record does not enforce X0 &lt;= X1.
    /// </summary>
    public double Length => X1 - X0;
}
// The overall extents of the stand parts on the X, Y and Z axes.
public readonly record struct DeviceStandEnvelope(
    double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Like Length, these are plain differences, so an envelope with a swapped bound gives a
    /// negative size.
    /// </summary>
    public double Width => X1 - X0;
    public double Depth => Y1 - Y0;
    public double Height => Z1 - Z0;
    /// <summary>
    /// Returns a new three-element array on every read, in the order width, depth, height, so
    /// changing it does not alter the envelope.
    /// </summary>
    public double[] Size => [Width, Depth, Height];
}
// One insert step used to put the stand together.
public sealed record DeviceStandInsertStep(
    string Phase, double T, double C, double ThetaDeg,
    double Penetration, string Pair);
