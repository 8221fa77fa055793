/*
 * Describes a bundle's cross-section as a circle or a rotated, offset ellipse, samples it into
 * points, and finds the range of signed distances from its boundary to a base ellipse with
 * semi-axes a and b. For two circles that range comes from a closed form; otherwise it comes from
 * sampling plus golden-section refinement. A solid plan holds the input, the layers and a list of
 * (Z, Delta) slices, which DeltaAt interpolates. BoreAt turns the interpolated delta into a cached
 * ellipse path, and SectionAt cuts that path out of the layer covering z. AnalyticVolume sums
 * layer prisms and subtracts a trapezoidal estimate of the bore.
 */
namespace TorviNia.Geometry.Templates.NapkinRing;

public readonly record struct NapkinRingDistanceRange(double DMin, double DMax);

public static class NapkinRingSection2D
{
    /// <summary>
    /// Count of evenly spaced angles Range samples first; each golden-section bracket spans two of
    /// these steps.
    /// </summary>
    public const int RangeSamples = 96;
    public const double ArcTol = 0.01;
    /// <summary>
    /// Two minus the golden ratio; each search step keeps about 61.8% of the bracket, so 44 steps
    /// shrink it to under 1e-9 of its starting width.
    /// </summary>
    private const double Golden = 0.381966;
    private const int GoldenSteps = 44;
    private const int RefineCount = 4;

    /// <summary>
    /// Both semi-axes are half the diameter, the angle is 0 and the first flag is false; non-finite
    /// centre coordinates become 0, but the diameter is not checked.
    /// </summary>
    public static NapkinRingBundleSection Circle(double diameter, double cx = 0, double cy = 0) => new(false, diameter / 2, diameter / 2, 0, Clean(cx), Clean(cy));

    /// <summary>
    /// The angle is converted from degrees to radians, and a non-finite angle becomes 0.
    /// </summary>
    public static NapkinRingBundleSection Ellipse(double majorA, double minorB, double angleDegrees, double cx = 0, double cy = 0) => new(true, majorA / 2, minorB / 2, ((double.IsFinite(angleDegrees) ? angleDegrees : 0) * Math.PI) / 180, Clean(cx), Clean(cy));

    /// <summary>
    /// An override diameter takes precedence over the ellipse flag, so supplying one always yields
    /// a circle at (cx, cy).
    /// </summary>
    public static NapkinRingBundleSection Bundle(bool ellipse, double diameter, double majorA, double minorB, double angleDegrees, double cx, double cy, double? overrideDiameter = null) => overrideDiameter is { } d ? Circle(d, cx, cy) : !ellipse ? Circle(diameter, cx, cy) : Ellipse(majorA, minorB, angleDegrees, cx, cy);

    public static (double X, double Y) Point(in NapkinRingBundleSection e, double u, double dr = 0)
    {
        // Adding dr to both semi-axes gives a larger or smaller ellipse, which equals a true
        // parallel offset only for a circle.
        double a = e.Ra + dr, b = e.Rb + dr;
        var c = Math.Cos(e.Angle);
        var s = Math.Sin(e.Angle);
        // The point is taken on the axis-aligned ellipse, then rotated by Angle and moved to the
        // centre.
        double px = a * Math.Cos(u);
        double py = b * Math.Sin(u);
        return (e.Cx + px * c - py * s, e.Cy + px * s + py * c);
    }

    public static IReadOnlyList<(double X, double Y)> Ring(in NapkinRingBundleSection e, double dr = 0, double tol = ArcTol)
    {
        // The 1e-6 floor keeps the square root below finite when dr eats the whole radius; only Ra
        // sets the spacing, even for an ellipse.
        double r = Math.Max(e.Ra + dr, 1e-6);
        double etol = tol > 0 ? tol : ArcTol;
        // A chord over angle θ sags about rθ²/8, so θ = sqrt(8·tol/r); for r=5 and tol=0.01,
        // Tau/0.1265 ≈ 49.7, which rounds up to a multiple of 8, giving 56 points, and 48 is the
        // floor.
        int n = Math.Max(48, 8 * (int)Math.Ceiling(Math.Tau / Math.Sqrt(8 * etol / r) / 8));
        var p = new (double, double)[n];
        for (int i = 0; i < n; i++)
        {
            p[i] = Point(e, Math.Tau * i / n, dr);
        }

        return p;
    }

    public static bool ContainsHoleCenter(in NapkinRingBundleSection e, double dr = 0)
    {
        double a = e.Ra + dr, b = e.Rb + dr;
        double c = Math.Cos(e.Angle), s = Math.Sin(e.Angle);
        // Moves the origin into the section's frame: the vector from the centre to (0,0) is
        // rotated by −Angle.
        double u = -e.Cx * c - e.Cy * s;
        double v = e.Cx * s - e.Cy * c;
        // Points on the boundary count as inside; a zero semi-axis divides by zero.
        return (u * u) / (a * a) + (v * v) / (b * b) <= 1;
    }

    public static NapkinRingDistanceRange Range(double a, double b, in NapkinRingBundleSection e, double dr = 0)
    {
        // The closed form is used only when the base is a circle (a equals b) and the section is a
        // circle too.
        if (Math.Abs(a - b) < 1e-12 && e.IsCircle)
        {
            double d = Math.Sqrt((e.Cx * e.Cx) + (e.Cy * e.Cy));
            double rr = e.Ra + dr;
            // Example: a=10, centre (3,4), radius 2 gives d=5 and the range (3−10, 7−10) = (−7,
            // −3); an overlap with the origin clamps the near distance to 0.
            return new(Math.Max(d - rr, 0) - a, d + rr - a);
        }

        // The copy is needed because C# does not allow an in parameter to be captured by a local
        // function.
        var sec = e;
        double vrx(double u)
        {
            var p = Point(in sec, u, dr);
            return NapkinRingEllipse.SignedDistance(a, b, p.X, p.Y);
        }

        var v = new double[RangeSamples];
        for (int k = 0; k < RangeSamples; k++)
        {
            v[k] = vrx(Math.Tau * k / RangeSamples);
        }

        double hi = double.NegativeInfinity, lo = double.PositiveInfinity;
        for (int k = 0; k < RangeSamples; k++)
        {
            hi = Math.Max(hi, v[k]);
            lo = Math.Min(lo, v[k]);
        }

        // This is a golden-section search over the angles of samples k−1 to k+1. With sgn=+1 it
        // finds a minimum, and −1 turns a maximum into a minimum; the result is returned in the
        // original sign. A negative left end for k=0 is harmless because Point is periodic.
        double vry(int k, double sgn)
        {
            double l = Math.Tau * (k - 1) / RangeSamples;
            double rt = Math.Tau * (k + 1) / RangeSamples;
            double x1 = l + Golden * (rt - l);
            double x2 = rt - Golden * (rt - l);
            double f1 = sgn * vrx(x1);
            double f2 = sgn * vrx(x2);
            for (int i = 0; i < GoldenSteps; i++)
            {
                // Discards the part of the bracket beyond the worse interior point and reuses the
                // other evaluation, so each step costs one call to vrx.
                if (f1 > f2)
                {
                    l = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = rt - Golden * (rt - l);
                    f2 = sgn * vrx(x2);
                }
                else
                {
                    rt = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = l + Golden * (rt - l);
                    f1 = sgn * vrx(x1);
                }
            }

            return sgn * Math.Min(f1, f2);
        }

        // Refines around the four highest samples; Math.Max means refinement can only widen the
        // sampled range, never narrow it.
        foreach (int k in Enumerable.Range(0, RangeSamples).OrderByDescending(i => v[i]).Take(RefineCount))
        {
            hi = Math.Max(hi, vry(k, -1));
        }

        foreach (int k in Enumerable.Range(0, RangeSamples).OrderBy(i => v[i]).Take(RefineCount))
        {
            lo = Math.Min(lo, vry(k, 1));
        }

        // When the hole center itself lies inside the section, the lower
        // bound extends to shrinking the base away completely.
        if (ContainsHoleCenter(in e, dr))
        {
            lo = Math.Min(lo, -Math.Min(a, b));
        }

        return new(lo, hi);
    }

    private static double Clean(double v) => double.IsFinite(v) ? v : 0;
}

public sealed record NapkinRingSolidInput(double A, double B, double Wall, double Length, double Fillet)
{
    public Clipper2Lib.Paths64 Plaque { get; init; } = [];
    public double PlaqueThickness { get; init; }
    public Clipper2Lib.Paths64 Content { get; init; } = [];
    public bool Engraved { get; init; }
    public double ReliefHeight { get; init; }
    public double EngraveDepth { get; init; }
    public int? PointCount { get; init; }
}

public sealed record NapkinRingSolidLayer(double Z0, double Z1, NapkinRingLayerParts Parts, Clipper2Lib.Paths64 Region, string Name)
{
    public double Area => CookieCutter.CookieCutterPlanar.Area(Region);
}

public sealed class NapkinRingSolidPlan
{
    /// <summary>
    /// Bore paths cached by exact z value, so nearby but unequal z values each build their own
    /// path; every access is under a lock.
    /// </summary>
    private readonly Dictionary<double, Clipper2Lib.Path64> _bores = new();

    internal NapkinRingSolidPlan(NapkinRingSolidInput input, int count, Clipper2Lib.Paths64 disk, IReadOnlyList<(double Z, double Delta)> slices, IReadOnlyList<NapkinRingSolidLayer> layers, IReadOnlyList<double> planes, bool fused, double residual)
    {
        Input = input;
        PointCount = count;
        Disk = disk;
        Slices = slices;
        Layers = layers;
        Planes = planes;
        Fused = fused;
        Residual = residual;
    }

    public NapkinRingSolidInput Input { get; }

    public int PointCount { get; }

    public Clipper2Lib.Paths64 Disk { get; }

    public IReadOnlyList<(double Z, double Delta)> Slices { get; }

    public IReadOnlyList<NapkinRingSolidLayer> Layers { get; }

    public IReadOnlyList<double> Planes { get; }

    public bool Fused { get; }

    public double Residual { get; }

    /// <summary>
    /// The last layer's Z1, or 0 when there are no layers.
    /// </summary>
    public double Top => Layers.Count == 0 ? 0 : Layers[^1].Z1;

    public double? DeltaAt(double z)
    {
        // Returns null outside [0, Length], with 1e-9 slack at each end, or when there are no
        // slices.
        if (z < -1e-9 || z > Input.Length + 1e-9 || Slices.Count == 0)
        {
            return null;
        }

        // Below the first slice the first delta is held constant; the last delta is likewise held
        // beyond the last slice.
        if (z <= Slices[0].Z)
        {
            return Slices[0].Delta;
        }

        // Linear scan that expects slices in ascending Z; for slices (0, 1) and (10, 3), z=2.5
        // gives 1 + 2·2.5/10 = 1.5.
        for (int i = 0; i + 1 < Slices.Count; i++)
        {
            var (az, ad) = Slices[i];
            var (bz, bd) = Slices[i + 1];
            if (z == az)
            {
                return ad;
            }

            if (z == bz)
            {
                return bd;
            }

            if (z > az && z < bz)
            {
                return ad + ((bd - ad) * (z - az) / (bz - az));
            }
        }

        return Slices[^1].Delta;
    }

    public Clipper2Lib.Path64? BoreAt(double z)
    {
        if (DeltaAt(z) is not { } delta)
        {
            return null;
        }

        // The lock lets concurrent callers share the dictionary, so a path is built once per z
        // value.
        lock (_bores)
        {
            if (_bores.TryGetValue(z, out var cached))
            {
                return cached;
            }

            var bore = NapkinRingPlanar.EllipsePath(Input.A, Input.B, delta, PointCount);
            _bores[z] = bore;
            return bore;
        }
    }

    public Clipper2Lib.Paths64 SectionAt(double z)
    {
        // Layers are matched in list order, so a z on a shared boundary, within the 1e-9 slack,
        // goes to the earlier layer.
        var l = Layers.FirstOrDefault(l => z >= l.Z0 - 1e-9 && z <= l.Z1 + 1e-9);
        if (l is null)
        {
            return [];
        }

        var bore = BoreAt(z);
        if (bore is null)
        {
            // When no bore exists, the layer's own Region instance is returned uncut.
            return l.Region;
        }

        var holes = new Clipper2Lib.Paths64 { bore };
        return CookieCutter.CookieCutterPlanar.Difference(l.Region, holes);
    }

    public double AnalyticVolume
    {
        get
        {
            double v = 0;
            foreach (var l in Layers)
            {
                // Each layer counts as a prism; Area recomputes the region's area on every access.
                v += l.Area * (l.Z1 - l.Z0);
            }

            // Subtract the bore volume by trapezoidal integration of the
            // ellipse area between adjacent slices.
            double[] shaft = [.. Slices.Select(s => Math.Abs(NapkinRingPlanar.SignedArea(NapkinRingEllipse.Points(Input.A, Input.B, s.Delta, PointCount))))];
            for (int i = 0; i + 1 < Slices.Count; i++)
            {
                // Example: bore areas 10 and 14 over a Z step of 2 remove (10+14)/2·2 = 24.
                v -= ((shaft[i] + shaft[i + 1]) / 2) * (Slices[i + 1].Z - Slices[i].Z);
            }

            return v;
        }
    }
}
