using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Axis-aligned bounds in millimetres.</summary>
public readonly record struct CookieCutterBounds(double X0, double X1, double Y0, double Y1)
{
    public double Width => X1 - X0;
    public double Height => Y1 - Y0;
    public CookieCutterPoint Center => new((X0 + X1) / 2, (Y0 + Y1) / 2);
    public double Longest => Math.Max(Width, Height);

    /// <summary>Bounds of the points, or null when there are none.</summary>
    public static CookieCutterBounds? Of(IEnumerable<CookieCutterPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (CookieCutterPoint p in points)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        return minX > maxX ? null : new CookieCutterBounds(minX, maxX, minY, maxY);
    }
}

/// <summary>One top-level piece of a region: its solid (outer with direct holes), rings and area.</summary>
public sealed record CookieCutterPiece(
    Paths64 Region, IReadOnlyList<CookieCutterPoint> Outer, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Holes, double Area);

/// <summary>A circle inside a region; <see cref="Converged"/> is false when the search budget ran out.</summary>
public readonly record struct CookieCutterCircle(CookieCutterPoint Center, double Radius, bool Converged);

/// <summary>A layer named by kind and step.</summary>
public readonly record struct CookieCutterLayerRef(CookieCutterLayerKind Kind, int Step)
{
    /// <summary>The layer.* part token.</summary>
    public string Part => CookieCutterLayers.PartKey(Kind);

    public static CookieCutterLayerRef Of(CookieCutterLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return new(layer.Kind, layer.Step);
    }
}

/// <summary>A sample of the clearance function.</summary>
public readonly record struct CookieCutterWitness(double X, double Y, double Value);

/// <summary>Sign class and value range of a function over a box, with its witnesses and sample count.</summary>
public readonly record struct CookieCutterSignRange(
    CookieCutterSignClass Class, double Lo, double Hi, CookieCutterWitness? Positive, CookieCutterWitness? Negative, int Samples);

/// <summary>
/// The fit of one layer: its face separation at the nominal offset and face range over the drift
/// box, class, overlap area, and (when judged against Ω with the grip) the foot range and gap.
/// </summary>
public sealed record CookieCutterLayerFit(
    CookieCutterLayerRef Layer, double Z0, double Z1, double Separation0, CookieCutterSignRange Range, CookieCutterFitClass Class,
    double? OverlapArea, CookieCutterSignRange? Foot, double? FootG0)
{
    /// <summary>The gap at the nominal offset: the foot gap where it was measured, else the face separation.</summary>
    public double G0 => FootG0 ?? Separation0;
}
