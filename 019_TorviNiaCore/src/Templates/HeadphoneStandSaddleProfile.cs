using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>The cross-section profile of a headphone-stand saddle.</summary>
public sealed class HeadphoneStandSaddleProfile
{
    private readonly Func<double, double> _zb;
    private readonly Func<double, double> _zTop;

    internal HeadphoneStandSaddleProfile(string form, IReadOnlyList<CadVector2> top, CadVector2[] polygon,
        double xmax, Func<double, double> zb, double sag, double arcLength, double theta, double radius,
        double chord, double thickness, double round, double zs, Func<double, double> zTop,
        double endZ, double zMinBottom)
    {
        Form = form;
        Top = top;
        Polygon = polygon;
        Xmax = xmax;
        _zb = zb;
        Sagitta = sag;
        ArcLength = arcLength;
        Theta = theta;
        Radius = radius;
        Chord = chord;
        Thickness = thickness;
        Round = round;
        Zs = zs;
        _zTop = zTop;
        EndZ = endZ;
        ZMinBottom = zMinBottom;
    }

    /// <summary>"convex" or "concave".</summary>
    public string Form { get; }

    /// <summary>The top outline points, edge fillets included.</summary>
    public IReadOnlyList<CadVector2> Top { get; }

    /// <summary>The closed profile outline (counter-clockwise).</summary>
    public CadVector2[] Polygon { get; }

    /// <summary>The footprint's half-width (mm) from the center to each end.</summary>
    public double Xmax { get; }

    /// <summary>The arc height h = R·(1 − cos θ) (mm).</summary>
    public double Sagitta { get; }

    /// <summary>The arc length s = 2θR (mm).</summary>
    public double ArcLength { get; }

    /// <summary>The half-aperture θ (rad).</summary>
    public double Theta { get; }

    /// <summary>The circular arc radius R (mm).</summary>
    public double Radius { get; }

    /// <summary>The footprint chord c (mm).</summary>
    public double Chord { get; }

    /// <summary>The thickness t (mm).</summary>
    public double Thickness { get; }

    /// <summary>The edge round radius (mm).</summary>
    public double Round { get; }

    /// <summary>The support-surface height (mm).</summary>
    public double Zs { get; }

    /// <summary>The top surface at lateral abscissa <paramref name="x"/>.</summary>
    public double TopAt(double x) => _zTop(x);

    /// <summary>The height of the edge-fillet centres (mm).</summary>
    public double EndZ { get; }

    /// <summary>The bottom surface at lateral abscissa <paramref name="x"/>.</summary>
    public double BottomAt(double x) => _zb(x);

    /// <summary>The lowest bottom height of the profile (mm).</summary>
    public double ZMinBottom { get; }

    /// <summary>Build the profile.</summary>
    public static HeadphoneStandSaddleProfile Create(string form, double c, double r, double t, double re, double zs)
    {
        var top = new List<CadVector2>(46);

        if (form == "convex")
        {
            // The 0.999999 clamp keeps Asin defined when the chord reaches or exceeds the diameter
            // 2r, so θ stays just below π/2.
            var ag = Math.Asin(Math.Min(0.999999, (c / 2.0) / r));
            var zc = zs - r;
            // Fillet centre sits on the arc's radius at angle θ, re inside the arc, so the fillet
            // meets the arc tangentially.
            var rc = new CadVector2((r - re) * Math.Sin(ag), zc + (r - re) * Math.Cos(ag));
            // Footprint half-width reaches the fillet's outer vertical tangent, one round radius
            // beyond its centre.
            var xe = rc.X + re;
            // The top: left fillet, arc, right fillet.
            for (var j = 0; j <= 8; j++)
                { var th = Math.PI / 2.0 - ((Math.PI / 2.0 - ag) * j) / 8.0; top.Add(new(-(rc.X + re * Math.Sin(th)), rc.Y + re * Math.Cos(th))); }
            // Arc samples run i = 1..27 only; the end points at ±θ are already the last and first
            // fillet samples.
            for (var i = 1; i < 28; i++)
                { var th = -ag + ((2.0 * ag) * i) / 28.0; top.Add(new(r * Math.Sin(th), zc + r * Math.Cos(th))); }
            for (var j = 0; j <= 8; j++)
                { var th = ag + ((Math.PI / 2.0 - ag) * j) / 8.0; top.Add(new(rc.X + re * Math.Sin(th), rc.Y + re * Math.Cos(th))); }

            // Bottom is the concentric circle of radius r − t; the Max(0, …) keeps x beyond r − t
            // from taking the root of a negative.
            double BottomZ(double x) => zc + Math.Sqrt(Math.Max(0.0, (r - t) * (r - t) - x * x));
            // The sagitta of the arc over the chord.
            var sag = r - Math.Sqrt(r * r - (c * c) / 4.0);
            var arcLength = 2.0 * ag * r;
            var bottom = new List<CadVector2>(29);
            for (var i = 0; i <= 28; i++)
            {
                // Bottom runs from +xe to −xe, the reverse of the top, so the concatenation traces
                // one closed loop.
                var x = xe - ((2.0 * xe) * i) / 28.0;
                bottom.Add(new(x, BottomZ(x)));
            }

            // The two corner points drop to the lower of the bottom curve and the fillet-centre
            // height, closing the side walls vertically.
            var polygon = HeadphoneStandPlanar.Clean(
                top
                    .Concat(new[] { new CadVector2(xe, Math.Min(BottomZ(xe), rc.Y)) })
                    .Concat(bottom)
                    .Concat(new[] { new CadVector2(-xe, Math.Min(BottomZ(-xe), rc.Y)) }));

            return new HeadphoneStandSaddleProfile(form, top,
                HeadphoneStandPlanar.CounterClockwise(polygon), xe, BottomZ, sag, arcLength, ag, r, c, t, re, zs,
                x => Math.Abs(x) <= c / 2.0
                    ? zc + Math.Sqrt(r * r - x * x)
                    : rc.Y + Math.Sqrt(Math.Max(0.0, re * re - (Math.Abs(x) - rc.X) * (Math.Abs(x) - rc.X))),
                rc.Y, BottomZ(xe));
        }
        else
        {
            // Concave form has a flat top of width c, so the footprint is the chord plus one round
            // radius each side.
            var xe = c / 2.0 + re;
            var rc = new CadVector2(c / 2.0, zs - re);
            for (var j = 0; j <= 8; j++)
                { var th = Math.PI / 2.0 - (Math.PI / 2.0 * j) / 8.0; top.Add(new(-(rc.X + re * Math.Sin(th)), rc.Y + re * Math.Cos(th))); }
            for (var j = 0; j <= 8; j++)
                { var th = (Math.PI / 2.0 * j) / 8.0; top.Add(new(rc.X + re * Math.Sin(th), rc.Y + re * Math.Cos(th))); }
            // Flat at zs across the chord, fillet quarter-circles beyond it.
            double XsEdge(double x) => Math.Abs(x) <= c / 2.0
                ? zs : rc.Y + Math.Sqrt(Math.Max(0.0, re * re - (Math.Abs(x) - rc.X) * (Math.Abs(x) - rc.X)));
            // The closed outline: the two fillets, then the flat bottom.
            var polygon = HeadphoneStandPlanar.Clean(
                top.Concat(new[] { new CadVector2(xe, zs - t), new CadVector2(-xe, zs - t) }));

            // Flat form reports zero sagitta and θ, an infinite radius, and arc length equal to
            // the chord.
            return new HeadphoneStandSaddleProfile(form, top,
                HeadphoneStandPlanar.CounterClockwise(polygon), xe, _ => zs - t, 0, c, 0,
                double.PositiveInfinity, c, t, re, zs, XsEdge, zs - re, zs - t);
        }
    }
}
