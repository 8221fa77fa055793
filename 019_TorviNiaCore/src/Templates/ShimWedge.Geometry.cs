/*
 * Records describing a shim wedge: faces with normals and points, flat plan cells that each carry
 * a linear height plane, a groove slot layout with residuals, the body's input dimensions, and the
 * resulting body with bounds, volume and an open-edge count.
 */
namespace TorviNia.Core.Templates;

using TorviNia.Core.Models;

public sealed record ShimWedgeFace(string Tag, string Region, CadVector3 Normal, IReadOnlyList<CadVector3> Points, int Groove = -1);

/// <summary>Celda plana de la planta, con su plano de altura.</summary>
public sealed record ShimWedgeCell(string Kind, IReadOnlyList<CadVector2> Polygon, double A, double Bx, double By, int Groove = -1)
{
    /// <summary>
    /// Evaluates the cell's height plane linearly: with A=10, Bx=0.5 and By=0, the point (4, y)
    /// gives 12.
    /// </summary>
    public double ZAt(double x, double y) => A + Bx * x + By * y;
}

public sealed record ShimWedgeGrooveLayout(int Count, IReadOnlyList<(double X1, double X2, double Center)> Slots,
    double Available, double Span, double EndMargin, double Length, double Rib)
{
    public IReadOnlyList<double> Residuals { get; init; } = Array.Empty<double>();
    /// <summary>
    /// NaN rather than an exception when there are no residuals.
    /// </summary>
    public double MinResidual => Residuals.Count > 0 ? Residuals.Min() : double.NaN;
    /// <summary>
    /// First index holding the minimum residual, or -1 when the list is empty.
    /// </summary>
    public int MinResidualAt => Residuals.Count > 0 ? Residuals.ToList().IndexOf(Residuals.Min()) : -1;
}

/// <summary>Entradas dimensionales del cuerpo; la superficie inclinada se deriva.</summary>
public sealed record ShimWedgeBodyInput(double L, double W, double H0, double H1, double C, string Side,
    (double GW, double GP, double D, double GE, double GB)? Grooves);

/// <summary>
/// Geometría de la cuña: planta y cuerpo sólido.
/// </summary>
public sealed class ShimWedgeBody
{
    public required IReadOnlyList<ShimWedgeFace> Faces { get; init; }
    public required IReadOnlyList<ShimWedgeCell> Cells { get; init; }
    public ShimWedgeGrooveLayout? Layout { get; init; }
    public double Slope { get; init; }
    public double H0 { get; init; }
    public double Cx0 { get; init; }
    public double Cx1 { get; init; }
    public double Cy { get; init; }
    public double Yg { get; init; }
    public CadVector3 Min { get; init; }
    public CadVector3 Max { get; init; }
    public double Volume { get; init; }
    public int OpenEdges { get; init; }
    public bool Closed => OpenEdges == 0;
    /// <summary>
    /// Height depends only on x: with H0=5 and Slope=0.1, x=20 gives 7.
    /// </summary>
    public double HeightAt(double x) => H0 + Slope * x;
    /// <summary>
    /// Extent along X, Y and Z, built as a new array on each read.
    /// </summary>
    public double[] Size => [Max.X - Min.X, Max.Y - Min.Y, Max.Z - Min.Z];
}
